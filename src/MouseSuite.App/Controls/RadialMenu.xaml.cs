/*
 * Builds the radial menu control at run time from a loose RadialMenu.xaml file instead of compiled
 * markup, picking either the copy beside the app or the repository working copy, and points the
 * markup's packaged asset URIs at whichever assets folder was chosen. Once the tree is loaded,
 * each petal's label, icon size and icon come from RadialMenuVisualConfiguration, and pointer
 * handlers are attached by finding petals by name. Pointer events only record indices and raise
 * HoverChanged or Pressed. The hover highlight, badge scale, z-order and tooltip change only when
 * a caller passes the whole state back through SetInteractionState.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using MouseSuite.Core.Menu;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MouseSuite.App.Controls;

/// <summary>
/// Petals are found by the names Petal{i}, Petal{i}Scale and Petal{i}Hover, for i from 0 up to
/// RadialMenuEngine.SectorCount. An element whose name does not match is simply skipped by every
/// lookup.
/// </summary>
public sealed class RadialMenu : UserControl
{
    /// <summary>
    /// Strips the x:Class attribute and pointer handler attributes from the markup before it is passed to
    /// <c>XamlReader.Load</c>; event handlers are subscribed in code.
    /// </summary>
    private static readonly Regex XClassAttributePattern = new("\\s+x:Class=\"[^\"]+\"", RegexOptions.Compiled);
    private static readonly Regex PointerHandlerAttributePattern = new("\\s+Pointer(Entered|Exited|Pressed)=\"[^\"]+\"", RegexOptions.Compiled);
    /// <summary>
    /// Width and height of a petal's icon box before the configured icon scale multiplies it.
    /// </summary>
    private const double PreviewBaseIconBoxSize = 24d;
    /// <summary>
    /// Hovering enlarges the badge by a fifth and pressing shrinks it slightly. When both apply to
    /// the same petal, the pressed scale wins.
    /// </summary>
    private const double HoverBadgeScale = 1.2d;
    private const double PressedBadgeScale = 0.95d;
    /// <summary>
    /// Root of the loaded loose markup. Every FindName lookup goes through it, so it must be set
    /// before AttachHandlers or SetInteractionState runs.
    /// </summary>
    private readonly FrameworkElement _visualRoot;

    /// <summary>
    /// Raised with the petal index when the pointer enters a petal, and with null when it leaves
    /// the petal currently recorded as hovered.
    /// </summary>
    public event Action<int?>? HoverChanged;
    public event Action<int>? Pressed;

    /// <summary>
    /// These hold the last index seen from pointer events or passed to SetInteractionState. Pointer
    /// events never clear PressedPetalIndex.
    /// </summary>
    public int? HoveredPetalIndex { get; private set; }
    public int? PressedPetalIndex { get; private set; }

    public RadialMenu()
    {
        // The tree must exist and be the control's content before AttachHandlers searches it by
        // name.
        _visualRoot = LoadLooseXaml();
        Content = _visualRoot;
        AttachHandlers();
    }

    /// <summary>
    /// Reads the markup and rewrites asset URIs if needed. It then removes the x:Class and
    /// pointer-handler attributes, parses the text, and applies the configured petal visuals before
    /// returning the tree.
    /// </summary>
    private FrameworkElement LoadLooseXaml()
    {
        string? loosePath = ResolveLooseXamlPath();
        if (loosePath is null)
        {
            throw new FileNotFoundException("RadialMenu.xaml was not found in the application output or repository.");
        }

        string xaml = File.ReadAllText(loosePath);
        string? assetsDirectory = ResolveAssetsDirectory();
        // Rewriting happens only when a usable assets folder was found and it is not the app's own
        // Assets folder.
        if (ShouldRewriteAssetUris(assetsDirectory))
        {
            xaml = ReplaceAssetUris(xaml, assetsDirectory!);
        }

        // The x:Class pattern runs first and the pointer-handler pattern second. A root element
        // that is not a UserControl yields null here, which throws below.
        UserControl? root = XamlReader.Load(PointerHandlerAttributePattern.Replace(XClassAttributePattern.Replace(xaml, string.Empty), string.Empty)) as UserControl;
        if (root is null)
        {
            throw new InvalidOperationException("RadialMenu.xaml did not produce a UserControl root.");
        }

        // Labels and icons are set only once, here. Later calls to SetInteractionState change only
        // the highlight, scale, z-order and tooltip.
        ApplyConfiguredPetalVisuals(root, assetsDirectory!);

        return root;
    }

    /// <summary>
    /// Recomputes every petal from scratch on each call, so callers pass the full current state
    /// rather than a change. For example, hoverIndex 2 and pressedIndex 5 give petal 2 a 0.18
    /// highlight and a 1.2 badge scale, and give petal 5 a 0.28 highlight and a 0.95 scale. Petal 5
    /// is also raised above the others.
    /// </summary>
    public void SetInteractionState(int? hoverIndex, int? pressedIndex, string? tooltipText)
    {
        HoveredPetalIndex = hoverIndex;
        PressedPetalIndex = pressedIndex;

        for (int i = 0; i < RadialMenuEngine.SectorCount; i++)
        {
            // The petal's own scale transform is reset to 1 each time, because the hover and press
            // effect is applied to the inner badge instead.
            if (_visualRoot.FindName($"Petal{i}Scale") is ScaleTransform scale)
            {
                scale.ScaleX = 1d;
                scale.ScaleY = 1d;
            }

            if (_visualRoot.FindName($"Petal{i}Hover") is UIElement highlight)
            {
                // When both indices name the same petal, pressed takes precedence over hover.
                highlight.Opacity = pressedIndex == i ? 0.28d : hoverIndex == i ? 0.18d : 0d;
            }

            if (_visualRoot.FindName($"Petal{i}") is Canvas petalCanvas)
            {
                // Each petal first goes back to its configured base z-index, so a petal raised by
                // an earlier call drops back.
                Canvas.SetZIndex(petalCanvas, RadialMenuVisualConfiguration.GetBaseZIndex(i));
                ApplyBadgeInteractionScale(petalCanvas, hoverIndex == i, pressedIndex == i);
            }
        }

        // This must run after the loop, or the base z-index reset would overwrite the raised
        // value.
        ApplyActivePetalZIndex(pressedIndex, hoverIndex);

        if (_visualRoot.FindName("HoverTooltip") is Border tooltip && _visualRoot.FindName("HoverTooltipText") is TextBlock tooltipTextBlock)
        {
            // Empty or whitespace-only text hides the tooltip and clears its text.
            if (string.IsNullOrWhiteSpace(tooltipText))
            {
                tooltip.Visibility = Visibility.Collapsed;
                tooltipTextBlock.Text = string.Empty;
            }
            else
            {
                tooltipTextBlock.Text = tooltipText;
                tooltip.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Press handlers are bound per index. Enter and exit share one handler each, which reads the
    /// petal index from the element's Tag.
    /// </summary>
    private void AttachHandlers()
    {
        AttachPetalPressedHandler(0, Petal0_Pressed);
        AttachPetalPressedHandler(1, Petal1_Pressed);
        AttachPetalPressedHandler(2, Petal2_Pressed);
        AttachPetalPressedHandler(3, Petal3_Pressed);
        AttachPetalPressedHandler(4, Petal4_Pressed);
        AttachPetalPressedHandler(5, Petal5_Pressed);
        AttachPetalPressedHandler(6, Petal6_Pressed);
        AttachPetalPressedHandler(7, Petal7_Pressed);

        for (int i = 0; i < RadialMenuEngine.SectorCount; i++)
        {
            if (_visualRoot.FindName($"Petal{i}") is UIElement petal)
            {
                petal.PointerEntered += Petal_PointerEntered;
                petal.PointerExited += Petal_PointerExited;
            }
        }
    }

    private void AttachPetalPressedHandler(int index, PointerEventHandler handler)
    {
        if (_visualRoot.FindName($"Petal{index}") is UIElement petal)
        {
            petal.PointerPressed += handler;
        }
    }

    private void Petal_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (TryGetPetalIndex(sender, out int petalIndex))
        {
            HoveredPetalIndex = petalIndex;
            HoverChanged?.Invoke(petalIndex);
        }
    }

    private void Petal_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // Clearing only when the exiting petal is the recorded one keeps a new hover intact if the
        // next petal's enter event arrives before the old petal's exit.
        if (TryGetPetalIndex(sender, out int petalIndex) && HoveredPetalIndex == petalIndex)
        {
            HoveredPetalIndex = null;
            HoverChanged?.Invoke(null);
        }
    }

    private void Petal0_Pressed(object sender, PointerRoutedEventArgs e) => RaisePressed(0);
    private void Petal1_Pressed(object sender, PointerRoutedEventArgs e) => RaisePressed(1);
    private void Petal2_Pressed(object sender, PointerRoutedEventArgs e) => RaisePressed(2);
    private void Petal3_Pressed(object sender, PointerRoutedEventArgs e) => RaisePressed(3);
    private void Petal4_Pressed(object sender, PointerRoutedEventArgs e) => RaisePressed(4);
    private void Petal5_Pressed(object sender, PointerRoutedEventArgs e) => RaisePressed(5);
    private void Petal6_Pressed(object sender, PointerRoutedEventArgs e) => RaisePressed(6);
    private void Petal7_Pressed(object sender, PointerRoutedEventArgs e) => RaisePressed(7);

    /// <summary>
    /// The index is stored before Pressed is raised, so handlers can already read
    /// PressedPetalIndex.
    /// </summary>
    private void RaisePressed(int petalIndex)
    {
        PressedPetalIndex = petalIndex;
        Pressed?.Invoke(petalIndex);
    }

    private static bool TryGetPetalIndex(object sender, out int petalIndex)
    {
        // The Tag is read through ToString, so both a numeric Tag and a string such as "3" parse.
        // A missing or non-numeric Tag yields false and -1.
        if (sender is FrameworkElement { Tag: not null } element && int.TryParse(element.Tag.ToString(), out petalIndex))
        {
            return true;
        }

        petalIndex = -1;
        return false;
    }

    /// <summary>
    /// Returns the repository file when the app runs from a folder inside that repository.
    /// Otherwise it returns the file copied beside the app, then the repository file if it exists,
    /// and null when neither file is present.
    /// </summary>
    private static string? ResolveLooseXamlPath()
    {
        string nearAppPath = Path.Combine(AppContext.BaseDirectory, "Controls", "RadialMenu.xaml");
        string? repoRoot = ResolveRepositoryRoot();
        string? repoPath = repoRoot is null ? null : Path.Combine(repoRoot, "MouseSuite.App", "Controls", "RadialMenu.xaml");
        bool hasRepoPath = repoPath is not null;
        bool repoPathExists = hasRepoPath && File.Exists(repoPath!);

        if (ShouldPreferRepositoryWorkingCopy(repoRoot) && hasRepoPath && repoPathExists)
        {
            return repoPath;
        }

        if (File.Exists(nearAppPath))
        {
            return nearAppPath;
        }

        return !hasRepoPath || !repoPathExists ? null : repoPath;
    }

    /// <summary>
    /// Uses the same preference order as the markup path. A folder counts only when
    /// IsCompleteRadialMenuAssetsDirectory finds all its required files, and the result is null
    /// when neither candidate is complete.
    /// </summary>
    private static string? ResolveAssetsDirectory()
    {
        string nearAppAssets = Path.Combine(AppContext.BaseDirectory, "Assets");
        string? repoRoot = ResolveRepositoryRoot();
        string? repoAssets = repoRoot is null ? null : Path.Combine(repoRoot, "MouseSuite.App", "Assets");
        bool nearAppAssetsComplete = IsCompleteRadialMenuAssetsDirectory(nearAppAssets);
        bool hasRepoAssets = repoAssets is not null;
        bool repoAssetsComplete = hasRepoAssets && IsCompleteRadialMenuAssetsDirectory(repoAssets!);

        if (ShouldPreferRepositoryWorkingCopy(repoRoot) && hasRepoAssets && repoAssetsComplete)
        {
            return repoAssets;
        }

        if (nearAppAssetsComplete)
        {
            return nearAppAssets;
        }

        return !hasRepoAssets || !repoAssetsComplete ? null : repoAssets;
    }

    private static string ReplaceAssetUris(string xaml, string assetsDirectory)
        => Regex.Replace(xaml, "ms-appx:///Assets/([^\"']+)", match =>
        {
            string assetRelativePath = match.Groups[1].Value.Replace('/', Path.DirectorySeparatorChar);
            string? looseAssetPath = ResolveLooseAssetPath(assetsDirectory, assetRelativePath);
            return looseAssetPath is null ? match.Value : new Uri(looseAssetPath).AbsoluteUri;
        }, RegexOptions.IgnoreCase);

    /// <summary>
    /// Works on each petal canvas that holds a Viewbox whose child is an Image. It sizes the icon
    /// box, sets the first TextBlock to the localized default label and replaces the icon source. A
    /// petal missing either part is skipped, label included.
    /// </summary>
    private void ApplyConfiguredPetalVisuals(FrameworkElement visualRoot, string assetsDirectory)
    {
        for (int index = 0; index < RadialMenuEngine.SectorCount; index++)
        {
            if (visualRoot.FindName($"Petal{index}") is not Canvas petalCanvas)
            {
                continue;
            }

            RadialMenuPetalVisual visual = RadialMenuVisualConfiguration.GetPetalVisual(index);
            Viewbox? iconViewbox = FindFirstDescendant<Viewbox>(petalCanvas);
            if (iconViewbox?.Child is not Image iconImage)
            {
                continue;
            }

            ApplyIconScale(iconViewbox, visual.IconScale);

            // The first TextBlock in depth-first order is taken as the badge label.
            TextBlock? badgeText = FindFirstDescendant<TextBlock>(petalCanvas);
            if (badgeText is not null)
            {
                badgeText.Text = RadialMenuVisualConfiguration.GetLocalizedDefaultLabel(index);
            }

            if (TryResolveConfiguredActionIconSource(assetsDirectory, visual.IconName, out ImageSource? source))
            {
                iconImage.Source = source;
            }
        }
    }

    /// <summary>
    /// For example, an IconScale of 1.5 gives a 36 by 36 box, centred, with the image scaled
    /// uniformly in either direction to fit it.
    /// </summary>
    private static void ApplyIconScale(Viewbox iconViewbox, double iconScale)
    {
        iconViewbox.Width = PreviewBaseIconBoxSize * iconScale;
        iconViewbox.Height = PreviewBaseIconBoxSize * iconScale;
        iconViewbox.HorizontalAlignment = HorizontalAlignment.Center;
        iconViewbox.VerticalAlignment = VerticalAlignment.Center;
        iconViewbox.Stretch = Stretch.Uniform;
        iconViewbox.StretchDirection = StretchDirection.Both;
    }

    /// <summary>
    /// The badge is the first Grid inside the petal's content grid. A petal without one is left
    /// unscaled.
    /// </summary>
    private static void ApplyBadgeInteractionScale(Canvas petalCanvas, bool isHovered, bool isPressed)
    {
        Grid? contentGrid = GetPetalContentGrid(petalCanvas);
        Grid? badgeGrid = contentGrid?.Children.OfType<Grid>().FirstOrDefault();
        if (badgeGrid is null)
        {
            return;
        }

        // Scaling around the centre keeps the badge in place while it grows or shrinks.
        badgeGrid.RenderTransformOrigin = new Point(0.5d, 0.5d);
        // An existing ScaleTransform is reused, while any other kind of render transform is
        // replaced with a new one.
        ScaleTransform scale = badgeGrid.RenderTransform as ScaleTransform ?? new ScaleTransform();
        badgeGrid.RenderTransform = scale;
        double targetScale = isPressed ? PressedBadgeScale : isHovered ? HoverBadgeScale : 1d;
        scale.ScaleX = targetScale;
        scale.ScaleY = targetScale;
    }

    /// <summary>
    /// Pressed outranks hover, and that petal is lifted to z-index 200. With neither index set,
    /// nothing is raised.
    /// </summary>
    private void ApplyActivePetalZIndex(int? pressedIndex, int? hoverIndex)
    {
        int activeIndex = pressedIndex ?? hoverIndex ?? -1;
        if (activeIndex < 0)
        {
            return;
        }

        if (_visualRoot.FindName($"Petal{activeIndex}") is Canvas activePetal)
        {
            Canvas.SetZIndex(activePetal, 200);
        }
    }

    /// <summary>
    /// Skips Grids whose name ends in "Visual". Unnamed Grids qualify, and the first match in child
    /// order wins.
    /// </summary>
    private static Grid? GetPetalContentGrid(Canvas petalCanvas)
        => petalCanvas.Children
            .OfType<Grid>()
            .FirstOrDefault(grid => string.IsNullOrWhiteSpace(grid.Name) || !grid.Name.EndsWith("Visual", StringComparison.Ordinal));

    /// <summary>
    /// Prefers a compatible SVG from the chosen assets folder and otherwise falls back to the
    /// packaged ms-appx icon URI. It therefore returns true with a non-null source in every case.
    /// </summary>
    private static bool TryResolveConfiguredActionIconSource(string? assetsDirectory, string? iconName, out ImageSource? source)
    {
        if (!string.IsNullOrWhiteSpace(assetsDirectory) && TryResolveActionIconSource(assetsDirectory!, iconName, out source))
        {
            return true;
        }

        source = new SvgImageSource(new Uri($"ms-appx:///Assets/Icons/{iconName}.svg"));
        return true;
    }

    private static bool TryResolveActionIconSource(string assetsDirectory, string? iconName, out ImageSource? source)
    {
        source = null;

        // Only SVG files are looked for, so an icon name with no matching .svg file makes the
        // lookup fail.
        string iconSvgPath = Path.Combine(assetsDirectory, "Icons", $"{iconName}.svg");
        if (!File.Exists(iconSvgPath))
        {
            return false;
        }

        ImageSource? candidate = CreateImageSourceFromPath(iconSvgPath);
        if (candidate is null)
        {
            return false;
        }

        source = candidate;
        return true;
    }

    /// <summary>
    /// Only .svg paths, in any letter case, that pass the compatibility check produce a source. Any
    /// other extension yields null.
    /// </summary>
    private static ImageSource? CreateImageSourceFromPath(string assetPath)
    {
        if (string.Equals(Path.GetExtension(assetPath), ".svg", StringComparison.OrdinalIgnoreCase))
        {
            return IsSvgCompatibleWithWinUiSvgImageSource(assetPath)
                ? new SvgImageSource(new Uri(assetPath))
                : null;
        }

        return null;
    }

    private static string? ResolveLooseAssetPath(string assetsDirectory, string assetRelativePath)
    {
        // Icon references map to a same-named .svg whatever their original extension, so
        // Icons\copy.png resolves to Icons\copy.svg. If that SVG is missing or incompatible, the
        // reference is left unrewritten.
        if (assetRelativePath.StartsWith($"Icons{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
        {
            string fileName = Path.GetFileNameWithoutExtension(assetRelativePath);
            string svgPath = Path.Combine(assetsDirectory, "Icons", $"{fileName}.svg");
            return File.Exists(svgPath) && IsSvgCompatibleWithWinUiSvgImageSource(svgPath)
                ? svgPath
                : null;
        }

        string candidatePath = Path.Combine(assetsDirectory, assetRelativePath);
        if (!File.Exists(candidatePath))
        {
            return null;
        }

        return candidatePath;
    }

    /// <summary>
    /// An SVG counts as unusable if a case-insensitive text search finds an &lt;image element, an
    /// embedded data:image URI or a &lt;pattern element. Any failure to read the file also counts
    /// as unusable.
    /// </summary>
    private static bool IsSvgCompatibleWithWinUiSvgImageSource(string svgPath)
    {
        try
        {
            string text = File.ReadAllText(svgPath);
            return text.IndexOf("<image", StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("data:image", StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("<pattern", StringComparison.OrdinalIgnoreCase) < 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree. It returns the root itself when it already
    /// has type T, and null when nothing matches.
    /// </summary>
    private static T? FindFirstDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T typedRoot)
        {
            return typedRoot;
        }

        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int index = 0; index < childCount; index++)
        {
            T? match = FindFirstDescendant<T>(VisualTreeHelper.GetChild(root, index));
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks up from the app's base directory and returns the first ancestor holding both a
    /// MouseSuite.App and a MouseSuite.UI folder. It returns null after passing the filesystem
    /// root.
    /// </summary>
    private static string? ResolveRepositoryRoot()
    {
        DirectoryInfo? current = new(AppContext.BaseDirectory);
        while (current is not null)
        {
            string appPath = Path.Combine(current.FullName, "MouseSuite.App");
            string uiPath = Path.Combine(current.FullName, "MouseSuite.UI");
            if (Directory.Exists(appPath) && Directory.Exists(uiPath))
            {
                return current.FullName;
            }

            current = current.Parent;
        }

        return null;
    }

    /// <summary>
    /// A folder counts as complete only when these four specific files exist.
    /// </summary>
    private static bool IsCompleteRadialMenuAssetsDirectory(string assetsDirectory)
    {
        if (!Directory.Exists(assetsDirectory))
        {
            return false;
        }

        return File.Exists(Path.Combine(assetsDirectory, "RadialMenu", "hex_0.svg"))
            && File.Exists(Path.Combine(assetsDirectory, "RadialMenu", "badge_disc.svg"))
            && File.Exists(Path.Combine(assetsDirectory, "RadialMenu", "inner_mask.svg"))
            && File.Exists(Path.Combine(assetsDirectory, "Icons", "icon_screenshot.svg"));
    }

    /// <summary>
    /// True only when the app's base directory lies inside the repository root.
    /// </summary>
    private static bool ShouldPreferRepositoryWorkingCopy(string? repositoryRoot)
    {
        if (string.IsNullOrWhiteSpace(repositoryRoot))
        {
            return false;
        }

        try
        {
            // A trailing separator is added to both paths so that, for example, a root of
            // C:\src\repo does not match an output folder under C:\src\repo2. Any path error
            // yields false.
            string appOutput = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string repoRoot = Path.GetFullPath(repositoryRoot!).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            return appOutput.StartsWith(repoRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rewriting is skipped when no folder was found and when the folder is the app's own Assets
    /// folder, comparing full paths case-insensitively.
    /// </summary>
    private static bool ShouldRewriteAssetUris(string? assetsDirectory)
    {
        if (string.IsNullOrWhiteSpace(assetsDirectory))
        {
            return false;
        }

        string nearAppAssets = Path.Combine(AppContext.BaseDirectory, "Assets");
        return !string.Equals(
            Path.GetFullPath(assetsDirectory!),
            Path.GetFullPath(nearAppAssets),
            StringComparison.OrdinalIgnoreCase);
    }
}
