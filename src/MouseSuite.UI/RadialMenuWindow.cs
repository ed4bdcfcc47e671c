using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using MouseSuite.Core.Menu;
using MouseSuite.Core.Settings;
using MouseSuite.UI.Rendering;
using Serilog;
using Windows.Foundation;
using Color = Windows.UI.Color;
using Windows.Graphics;
using DrawingPoint = System.Drawing.Point;
using DrawingPointF = System.Drawing.PointF;

namespace MouseSuite.UI;

/// <summary>
/// The radial-menu overlay: a borderless, always-on-top, round window that is not in Alt+Tab or
/// the taskbar, shown centred on the cursor while the trigger is held. Its 8 petals are drawn with
/// WinUI shapes from <see cref="OverlayRenderSettings"/>, the hovered one highlighted, and each
/// redraw fills a <see cref="PetalRenderFrameStats"/>. All members but
/// <see cref="CancelActiveRenderSession"/> and <see cref="RecordObservedCursorMove"/> run on the
/// window's UI thread.
/// </summary>
public sealed class RadialMenuWindow : Window
{
    private const float MarginPx = 4f;
    private static readonly Color TopFaceColor = Color(255, 40, 48, 62);
    private static readonly Color HoverFaceColor = Color(255, 59, 130, 246);
    private static readonly Color SideFaceColor = Color(255, 20, 24, 32);
    private static readonly Color ShadowColor = Color(90, 0, 0, 0);
    private static readonly Color BadgeColor = Color(255, 226, 232, 240);

    private readonly RadialMenuEngine _engine;
    private readonly ISettingsRepository _settings;
    private readonly ILogger _logger;
    /// <summary>The UI thread's queue, taken at construction so other threads need not ask the window for it.</summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _uiQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
    private readonly Canvas _root = new();
    private readonly Border _tooltip;
    private readonly TextBlock _tooltipText = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private OverlayRenderSettings _renderSettings = new();
    private PetalFrameLayout _layout;
    private volatile IReadOnlyDictionary<int, string> _sectorLabels = new Dictionary<int, string>();
    private Storyboard? _showStoryboard;
    private DrawingPoint _center;
    private float _sizeDip;
    private int _renderSessionId;
    private int _frameId;
    private int _observedCursorMoves;
    private PetalRenderFrameStats? _lastFrame;
    private byte[]? _previewPixels;
    private int _previewPixelWidth;
    private int _previewPixelHeight;
    private int _previewHoverIndex = -1;
    private bool _contentLoaded;

    public RadialMenuWindow(
        RadialMenuEngine engine,
        ISettingsRepository settings,
        IConfigurationChangeMonitor configurationChangeMonitor,
        ILogger logger)
    {
        _engine = engine;
        _settings = settings;
        _logger = logger.ForContext<RadialMenuWindow>();
        _layout = PetalGeometry.Compute(_renderSettings, engine.InnerRadius, engine.OuterRadius);
        _tooltip = new Border
        {
            Child = _tooltipText,
            Background = new SolidColorBrush(Color(230, 15, 23, 42)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 3, 6, 3),
            Visibility = Visibility.Collapsed
        };
        _tooltipText.Foreground = new SolidColorBrush(Colors.White);
        Content = _root;
        // Labels are read again whenever the database changes, so an edit in the Settings Center
        // or a profile switch shows on the next hover.
        configurationChangeMonitor.ConfigurationChanged += (_, _) => ReloadSectorLabels();
    }

    /// <summary>Gets whether the window's content is loaded and can be drawn and captured.</summary>
    internal bool IsPreviewRenderReady => _contentLoaded;

    /// <summary>Gets whether the state last asked of <see cref="ShowOverlayPreviewAt"/> has been drawn and captured.</summary>
    internal bool HasRenderedCurrentPreviewState { get; private set; }

    /// <summary>
    /// Makes the window a borderless, always-on-top overlay that is not in Alt+Tab or the taskbar,
    /// reads the render settings once, and leaves it hidden until it is shown.
    /// </summary>
    public void PrepareForBackgroundLifetime()
    {
        _renderSettings = OverlayRenderSettings.LoadOrDefault(_logger);
        _layout = PetalGeometry.Compute(_renderSettings, _engine.InnerRadius, _engine.OuterRadius);
        var extent = _layout.RingRadiusPx + _layout.HexRadiusPx + PetalGeometry.ShadowOffset.Y + PetalGeometry.SideFaceDepthPx;
        _sizeDip = (2f * MathF.Max((float)_engine.OuterRadius, extent)) + (2f * MarginPx);
        _root.Width = _sizeDip;
        _root.Height = _sizeDip;

        var presenter = OverlappedPresenter.Create();
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        presenter.IsAlwaysOnTop = true;
        presenter.SetBorderAndTitleBar(hasBorder: false, hasTitleBar: false);
        AppWindow.SetPresenter(presenter);
        AppWindow.IsShownInSwitchers = false;
        // Shown once off screen, without activation, so that the content loads; hidden as soon as
        // it has, and only then ready, so that this hide never follows a preview's show.
        AppWindow.MoveAndResize(new RectInt32(-32000, -32000, (int)_sizeDip, (int)_sizeDip));
        _root.Loaded += (_, _) =>
        {
            AppWindow.Hide();
            _contentLoaded = true;
        };
        AppWindow.Show(false);
        Render();
        ReloadSectorLabels();
        _logger.Information("Radial menu window prepared. SizeDip={SizeDip}, RenderSettingsSource={Source}", _sizeDip, _renderSettings.SourcePath);
    }

    /// <summary>Shows the menu centred on the cursor and logs how long the show took from the trigger.</summary>
    public void ShowAt(DrawingPoint cursor, long triggerDownTimestamp, long showRequestedTimestamp)
    {
        var session = Interlocked.Increment(ref _renderSessionId);
        // On a first run the labels were read before the database existed; they are read again.
        if (_sectorLabels.Count == 0)
        {
            ReloadSectorLabels();
        }

        _engine.ResetHover();
        PlaceAt(cursor);
        Render();
        AppWindow.Show(false);

        var durationMs = int.TryParse(_settings.GetSetting("animation_duration_ms", "150"), out var parsed) ? Math.Max(0, parsed) : 150;
        _showStoryboard?.Stop();
        _showStoryboard = null;
        if (durationMs > 0)
        {
            var fade = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(durationMs) };
            Storyboard.SetTarget(fade, _root);
            Storyboard.SetTargetProperty(fade, "Opacity");
            _showStoryboard = new Storyboard();
            _showStoryboard.Children.Add(fade);
            _showStoryboard.Completed += (_, _) =>
            {
                if (session == Volatile.Read(ref _renderSessionId))
                {
                    _showStoryboard = null;
                }
            };
            _showStoryboard.Begin();
        }
        else
        {
            _root.Opacity = 1;
        }

        var shownTimestamp = Stopwatch.GetTimestamp();
        _logger.Information(
            "[PERF] OverlayShown QueueDelay={QueueDelayMs:0.0}ms TriggerToVisible={TriggerToVisibleMs:0.0}ms AnimationMs={AnimationMs}",
            Stopwatch.GetElapsedTime(showRequestedTimestamp, shownTimestamp).TotalMilliseconds,
            triggerDownTimestamp > 0 ? Stopwatch.GetElapsedTime(triggerDownTimestamp, shownTimestamp).TotalMilliseconds : 0d,
            durationMs);
    }

    /// <summary>Hides the menu and clears the hover.</summary>
    public void Hide()
    {
        _showStoryboard?.Stop();
        _showStoryboard = null;
        _root.Opacity = 1;
        _engine.ResetHover();
        AppWindow.Hide();
    }

    /// <summary>Moves the hover to the sector under the cursor, redrawing only when it changes.</summary>
    public void UpdateCursor(DrawingPoint cursor)
    {
        if (AppWindow.IsVisible && _engine.UpdateHover(_center, cursor))
        {
            Render();
        }
    }

    /// <summary>Gives the sector under the cursor for the menu as it is shown now.</summary>
    public int ResolveHoverIndexForCursor(DrawingPoint cursor) => _engine.ResolveHoverIndex(_center, cursor);

    /// <summary>Counts a cursor move the input core observed; safe on any thread.</summary>
    public void RecordObservedCursorMove() => Interlocked.Increment(ref _observedCursorMoves);

    /// <summary>
    /// Stops a show animation still running, from any thread: the session is ended at once and the
    /// animation is stopped on the UI thread.
    /// </summary>
    /// <param name="reason">Why, for the log.</param>
    /// <param name="logIfIdle">Whether to log when no show was in progress.</param>
    public void CancelActiveRenderSession(string reason, bool logIfIdle)
    {
        var session = Interlocked.Increment(ref _renderSessionId);
        _uiQueue.TryEnqueue(() =>
        {
            var wasActive = _showStoryboard is not null;
            _showStoryboard?.Stop();
            _showStoryboard = null;
            _root.Opacity = 1;
            if (wasActive || logIfIdle)
            {
                _logger.Information("Render session cancelled. Reason={Reason}, Session={Session}, WasActive={WasActive}", reason, session, wasActive);
            }
        });
    }

    /// <summary>
    /// Shows the menu at <paramref name="center"/> with petal <paramref name="hoverIndex"/> hovered,
    /// without animation, and captures its pixels once drawn.
    /// </summary>
    internal void ShowOverlayPreviewAt(DrawingPoint center, int hoverIndex)
    {
        HasRenderedCurrentPreviewState = false;
        _previewHoverIndex = hoverIndex;
        PlaceAt(center);
        // The hover is moved through the engine, with a cursor on the ring in that petal's direction.
        var petalCenter = _layout.Centers[hoverIndex];
        _engine.ResetHover();
        _engine.UpdateHover(_center, new DrawingPoint(_center.X + (int)MathF.Round(petalCenter.X), _center.Y + (int)MathF.Round(petalCenter.Y)));
        Render();
        _root.Opacity = 1;
        AppWindow.Show(false);
        CapturePreviewAfterNextFrame();
    }

    /// <summary>Writes the captured preview pixels as a PNG.</summary>
    internal void SaveOverlayPreviewSnapshot(string path)
    {
        if (_previewPixels is null)
        {
            throw new InvalidOperationException("No overlay preview has been captured yet.");
        }

        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        PngWriter.Write(path, _previewPixels, _previewPixelWidth, _previewPixelHeight);
    }

    internal OverlayPreviewDebugState CaptureOverlayPreviewDebugState()
    {
        return new OverlayPreviewDebugState(
            _previewHoverIndex,
            _center.X,
            _center.Y,
            _frameId,
            Volatile.Read(ref _observedCursorMoves),
            _renderSettings.SourcePath,
            _lastFrame);
    }

    private void PlaceAt(DrawingPoint center)
    {
        _center = center;
        var scale = _root.XamlRoot?.RasterizationScale ?? 1d;
        var sizePx = (int)Math.Ceiling(_sizeDip * scale);
        AppWindow.MoveAndResize(new RectInt32(center.X - (sizePx / 2), center.Y - (sizePx / 2), sizePx, sizePx));
        // The window is clipped to a circle, so only the menu covers the screen.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        SetWindowRgn(hwnd, CreateEllipticRgn(0, 0, sizePx + 1, sizePx + 1), true);
    }

    /// <summary>Draws every petal from the layout and records the frame's statistics.</summary>
    private void Render()
    {
        var hoverIndex = _engine.CurrentHoverIndex;
        var origin = _sizeDip / 2f;
        _root.Children.Clear();
        for (var index = 0; index < PetalGeometry.PetalCount; index++)
        {
            if (!PetalGeometry.ShouldDrawPetal(_renderSettings, index))
            {
                continue;
            }

            var path = _layout.TopPaths[index];
            if (_renderSettings.EnableShadow)
            {
                _root.Children.Add(Hexagon(path, origin + PetalGeometry.ShadowOffset.X, origin + PetalGeometry.ShadowOffset.Y, ShadowColor));
            }

            if (_renderSettings.EnableSideFace)
            {
                _root.Children.Add(Hexagon(path, origin, origin + PetalGeometry.SideFaceDepthPx, SideFaceColor));
            }

            if (_renderSettings.EnableTopFace)
            {
                _root.Children.Add(Hexagon(path, origin, origin, index == hoverIndex ? HoverFaceColor : TopFaceColor));
            }

            AddBadge(index, origin + _layout.Centers[index].X, origin + _layout.Centers[index].Y);
        }

        UpdateTooltip(hoverIndex, origin);
        _lastFrame = PetalGeometry.BuildFrameStats(++_frameId, _renderSettings, _layout);
        if (!string.IsNullOrEmpty(_lastFrame.Value.CenterWarning) || !string.IsNullOrEmpty(_lastFrame.Value.TopPathPivotWarning))
        {
            _logger.Warning("Petal frame warnings. CenterWarning={CenterWarning}, TopPathPivotWarning={TopPathPivotWarning}", _lastFrame.Value.CenterWarning, _lastFrame.Value.TopPathPivotWarning);
        }

        if (_renderSettings.DebugOverlayPanelEnabled)
        {
            AddDebugPanel(_lastFrame.Value, origin);
        }
    }

    /// <summary>Writes the frame's statistics under the centre, when <c>debugOverlayPanelEnabled</c> is <c>true</c>.</summary>
    private void AddDebugPanel(PetalRenderFrameStats frame, float origin)
    {
        var warnings = string.Join(" ", new[] { frame.CenterWarning, frame.TopPathPivotWarning }.Where(warning => !string.IsNullOrEmpty(warning)));
        var panel = new TextBlock
        {
            Text = $"Frame {frame.FrameId}\nTop {frame.TopFaceDrawCount} Side {frame.SideFaceDrawCount} Shadow {frame.ShadowDrawCount}\nWarnings: {(warnings.Length > 0 ? warnings : "none")}",
            FontSize = 11,
            Width = _layout.RingRadiusPx * 2f,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(Colors.White)
        };
        Canvas.SetLeft(panel, origin - (panel.Width / 2));
        Canvas.SetTop(panel, origin + 12f);
        _root.Children.Add(panel);
    }

    private void AddBadge(int index, float x, float y)
    {
        var diameter = _renderSettings.BadgeDiameterPx;
        var badge = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = diameter, Height = diameter, Fill = new SolidColorBrush(BadgeColor) };
        Canvas.SetLeft(badge, x - (diameter / 2f));
        Canvas.SetTop(badge, y - (diameter / 2f));
        _root.Children.Add(badge);

        var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Icons", $"{RadialMenuVisualConfiguration.GetPetalVisual(index).IconName}.svg");
        if (File.Exists(iconPath))
        {
            var iconPx = _renderSettings.IconDrawPx;
            var icon = new Image { Width = iconPx, Height = iconPx, Source = new SvgImageSource(new Uri(iconPath)) };
            Canvas.SetLeft(icon, x - (iconPx / 2f));
            Canvas.SetTop(icon, y - (iconPx / 2f));
            _root.Children.Add(icon);
        }

        var label = new TextBlock
        {
            Text = RadialMenuVisualConfiguration.GetLocalizedDefaultLabel(index),
            FontSize = 10,
            Width = _layout.HexRadiusPx * 2f,
            TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(Colors.White)
        };
        Canvas.SetLeft(label, x - _layout.HexRadiusPx);
        Canvas.SetTop(label, y + (diameter / 2f) - 2f);
        _root.Children.Add(label);
    }

    /// <summary>
    /// Shows the label of the hovered sector's action in the default profile, when
    /// <c>tooltip_enabled</c> is <c>true</c>.
    /// </summary>
    private void UpdateTooltip(int hoverIndex, float origin)
    {
        var enabled = _settings.GetSetting("tooltip_enabled", "true") == "true";
        if (!enabled || hoverIndex < 0 || !_sectorLabels.TryGetValue(hoverIndex, out var text) || string.IsNullOrWhiteSpace(text))
        {
            _tooltip.Visibility = Visibility.Collapsed;
            return;
        }

        var width = (_layout.RingRadiusPx - _layout.HexRadiusPx) * 2f;
        _tooltipText.Text = text;
        _tooltip.Width = MathF.Max(40f, width);
        _tooltip.Visibility = Visibility.Visible;
        Canvas.SetLeft(_tooltip, origin - (_tooltip.Width / 2));
        Canvas.SetTop(_tooltip, origin - 10f);
        _root.Children.Add(_tooltip);
    }

    private void ReloadSectorLabels()
    {
        _ = Task.Run(() =>
        {
            try
            {
                var profileId = int.TryParse(_settings.GetSetting("default_profile_id", "1"), out var id) ? id : 1;
                using var connection = new SqliteConnection($"Data Source={MouseSuiteAppDataPaths.DatabasePath};Pooling=False;Mode=ReadWrite");
                connection.Open();
                _sectorLabels = connection.Query<(long SectorIndex, string ActionLabel)>(
                        """
                        SELECT s.sector_index, COALESCE(a.action_label, '')
                        FROM sectors s
                        LEFT JOIN actions a ON a.action_id = s.action_id
                        WHERE s.profile_id = @profileId
                        """,
                        new { profileId })
                    .ToDictionary(row => (int)row.SectorIndex, row => row.ActionLabel);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Reading the sector labels for the tooltip failed.");
            }
        });
    }

    /// <summary>
    /// Waits for the next composed frame, then copies the window's content; the preview counts as
    /// drawn once the pixels are held.
    /// </summary>
    private void CapturePreviewAfterNextFrame()
    {
        EventHandler<object>? onRendering = null;
        onRendering = async (_, _) =>
        {
            CompositionTarget.Rendering -= onRendering;
            try
            {
                var bitmap = new RenderTargetBitmap();
                await bitmap.RenderAsync(_root);
                _previewPixels = (await bitmap.GetPixelsAsync()).ToArray();
                _previewPixelWidth = bitmap.PixelWidth;
                _previewPixelHeight = bitmap.PixelHeight;
                HasRenderedCurrentPreviewState = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Capturing the overlay preview failed.");
            }
        };
        CompositionTarget.Rendering += onRendering;
    }

    private static Polygon Hexagon(DrawingPointF[] path, float offsetX, float offsetY, Color fill)
    {
        var polygon = new Polygon { Fill = new SolidColorBrush(fill) };
        foreach (var point in path)
        {
            polygon.Points.Add(new Point(point.X + offsetX, point.Y + offsetY));
        }

        return polygon;
    }

    private static Color Color(byte a, byte r, byte g, byte b) => Windows.UI.Color.FromArgb(a, r, g, b);

    [DllImport("gdi32.dll")]
    private static extern nint CreateEllipticRgn(int left, int top, int right, int bottom);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hWnd, nint hRgn, bool redraw);
}
