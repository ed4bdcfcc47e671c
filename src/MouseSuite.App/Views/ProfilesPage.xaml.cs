/*
 * Binds the profiles page to a ProfilesViewModel from the app's service provider, and keeps its
 * own SectorEditorViewModel behind a ContentDialog. Clicking a sector or pressing a petal loads
 * that sector into the editor, shows only the fields of its action type and opens the dialog. Save
 * and Clear hold the dialog open with a deferral while the editor writes and the view model
 * reloads the sectors, and they keep it open on failure. Hovering a petal shows that sector's
 * label on the radial menu, leaving out the unassigned placeholder.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MouseSuite.App.Services;
using MouseSuite.App.ViewModels;
using Serilog;

namespace MouseSuite.App.Views;

/// <summary>
/// Profiles and their eight sectors: the profile list with add and delete, the sector grid and the
/// radial menu beside it; clicking a sector or pressing a petal opens the sector editor.
/// </summary>
public sealed partial class ProfilesPage : Page
{
    private readonly ILogger _logger;

    public ProfilesPage()
    {
        ViewModel = App.Services.GetRequiredService<ProfilesViewModel>();
        _logger = App.Services.GetRequiredService<ILogger>().ForContext<ProfilesPage>();
        // The editor is built here rather than taken from the container, so each page gets its own
        // instance over the shared store.
        Editor = new SectorEditorViewModel(App.Services.GetRequiredService<SectorActionStore>(), App.Services.GetRequiredService<ILogger>());
        InitializeComponent();
        // Runs after InitializeComponent, which is what creates the named elements this writes to.
        ApplyLocalization();

        PreviewMenu.HoverChanged += OnPetalHoverChanged;
        // The task is discarded, and OpenEditorAsync catches failures of the dialog itself.
        PreviewMenu.Pressed += index => _ = OpenEditorAsync(index);
        // Keeps the visible fields in step with the type picker while the dialog is open.
        Editor.PropertyChanged += OnEditorPropertyChanged;
    }

    public ProfilesViewModel ViewModel { get; }

    public SectorEditorViewModel Editor { get; }

    private void ApplyLocalization()
    {
        PageTitleText.Text = LocalizationService.Get("ProfilesPage.PageTitle");
        SectorsTitleText.Text = LocalizationService.Get("ProfilesPage.SectorsTitle");
        AddProfileButton.Content = LocalizationService.Get("ProfilesPage.AddProfile");
        DeleteProfileButton.Content = LocalizationService.Get("ProfilesPage.DeleteProfile");

        EditorDialog.Title = LocalizationService.Get("ProfilesPage.Editor.Title");
        EditorDialog.PrimaryButtonText = LocalizationService.Get("ProfilesPage.Editor.Save");
        EditorDialog.SecondaryButtonText = LocalizationService.Get("ProfilesPage.Editor.Clear");
        EditorDialog.CloseButtonText = LocalizationService.Get("ProfilesPage.Editor.Cancel");
        ActionTypeComboBox.Header = LocalizationService.Get("ProfilesPage.Editor.ActionType");
        // Items are added in ActionTypes order, so an item's position is the index that
        // Editor.ActionType reads.
        foreach (var actionType in SectorEditorViewModel.ActionTypes)
        {
            ActionTypeComboBox.Items.Add(LocalizationService.GetActionTypeDisplayName(actionType));
        }

        LabelBox.Header = LocalizationService.Get("ProfilesPage.Editor.Label");
        KeySequenceBox.Header = LocalizationService.Get("ProfilesPage.Editor.KeySequence");
        UrlBox.Header = LocalizationService.Get("ProfilesPage.Editor.Url");
        ExePathBox.Header = LocalizationService.Get("ProfilesPage.Editor.ExePath");
        ArgsBox.Header = LocalizationService.Get("ProfilesPage.Editor.Args");
        MediaComboBox.Header = LocalizationService.Get("ProfilesPage.Editor.MediaCommand");
        // The same order as the mapper's media commands: play/pause, previous, next, mute.
        foreach (var key in new[] { "PlayPause", "Previous", "Next", "Mute" })
        {
            MediaComboBox.Items.Add(LocalizationService.Get($"ProfilesPage.Editor.Media.{key}"));
        }

        MacroBox.Header = LocalizationService.Get("ProfilesPage.Editor.Macro");
    }

    /// <summary>
    /// Reloads the profiles each time the page raises Loaded.
    /// </summary>
    private async void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadProfilesCommand.ExecuteAsync(null);
    }

    private void OnPetalHoverChanged(int? index)
    {
        // A null index clears the hover text, and an unassigned sector's placeholder is passed as
        // null so that no text appears.
        var label = index is int i ? ViewModel.Sectors[i].ActionLabel : null;
        PreviewMenu.SetInteractionState(index, null, LocalizationService.IsUnassignedLabel(label) ? null : label);
    }

    private void OnSectorClicked(object sender, RoutedEventArgs e)
    {
        // The sector element carries its index as an int in Tag; any other sender or Tag is
        // ignored.
        if (sender is FrameworkElement { Tag: int index })
        {
            _ = OpenEditorAsync(index);
        }
    }

    private async Task OpenEditorAsync(int sectorIndex)
    {
        // With no profile selected there is nothing to edit or save into.
        if (ViewModel.SelectedProfile is null)
        {
            return;
        }

        Editor.Load(ViewModel.Sectors[sectorIndex]);
        // This is called directly because setting ActionTypeIndex to the value it already has
        // raises no PropertyChanged, so relying on the handler alone could leave the previous
        // type's fields showing.
        ShowFieldsOfActionType();
        // A ContentDialog needs the page's XamlRoot before ShowAsync can display it.
        EditorDialog.XamlRoot = XamlRoot;
        try
        {
            await EditorDialog.ShowAsync();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Sector editor failed. SectorIndex={SectorIndex}", sectorIndex);
        }
    }

    private async void OnEditorSaveClicked(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The deferral keeps the dialog from closing until the async work completes, and it is
        // completed in finally on every path.
        var deferral = args.GetDeferral();
        try
        {
            // A refused form keeps the dialog open with its error.
            if (ViewModel.SelectedProfile is not { } profile || !await Editor.SaveAsync(profile.ProfileId))
            {
                // Cancel keeps the dialog open, so the editor's ErrorMessage stays in view.
                args.Cancel = true;
                return;
            }

            await ViewModel.ReloadSectorsAsync();
            // The label is read from the reloaded sectors, so it shows what was stored, including
            // the type name given to a blank label.
            ViewModel.StatusMessage = LocalizationService.Format("ProfilesPage.Status.SectorSavedFormat", ViewModel.Sectors[Editor.SectorIndex].ActionLabel);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Saving the sector action failed.");
            Editor.ErrorMessage = ex.Message;
            args.Cancel = true;
        }
        finally
        {
            deferral.Complete();
        }
    }

    private async void OnEditorClearClicked(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        var deferral = args.GetDeferral();
        try
        {
            // With no profile selected nothing is cleared, and the dialog closes.
            if (ViewModel.SelectedProfile is { } profile)
            {
                await Editor.ClearAsync(profile.ProfileId);
                await ViewModel.ReloadSectorsAsync();
                ViewModel.StatusMessage = LocalizationService.Get("ProfilesPage.Status.SectorCleared");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Clearing the sector action failed.");
            Editor.ErrorMessage = ex.Message;
            args.Cancel = true;
        }
        finally
        {
            deferral.Complete();
        }
    }

    private void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SectorEditorViewModel.ActionTypeIndex))
        {
            ShowFieldsOfActionType();
        }
    }

    /// <summary>Shows only the fields of the chosen action type.</summary>
    private void ShowFieldsOfActionType()
    {
        var actionType = Editor.ActionType;
        // The label box is not touched here and stays visible for every type; APP_LAUNCH is the
        // one type that shows two boxes.
        KeySequenceBox.Visibility = Visible(actionType == "SHORTCUT");
        UrlBox.Visibility = Visible(actionType == "URL");
        ExePathBox.Visibility = Visible(actionType == "APP_LAUNCH");
        ArgsBox.Visibility = Visible(actionType == "APP_LAUNCH");
        MediaComboBox.Visibility = Visible(actionType == "MEDIA");
        MacroBox.Visibility = Visible(actionType == "MACRO");
    }

    private static Visibility Visible(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
}
