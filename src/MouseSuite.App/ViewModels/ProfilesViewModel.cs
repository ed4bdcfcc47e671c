/*
 * Lists profiles from the settings repository, tracks the selected one, and shows that profile's
 * sector actions in a fixed set of sector view models. Loading profiles selects the default or
 * first entry, and that selection change starts a sector load for the chosen id. Adding and
 * deleting profiles write through the repository and then reload the whole list, which resets the
 * selection. Sector loads drop their results when the selection has moved on, and failures are
 * logged and shown as a localized status message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MouseSuite.App.Services;
using MouseSuite.Core.Menu;
using MouseSuite.Core.Settings;
using Serilog;

namespace MouseSuite.App.ViewModels;

public sealed partial class ProfilesViewModel : ObservableObject
{
    private readonly ISettingsRepository _settings;
    private readonly SectorActionStore _sectorActionStore;
    private readonly ILogger _logger;

    [ObservableProperty]
    private ObservableCollection<ProfileSummary> _profiles = new();

    [ObservableProperty]
    private ProfileSummary? _selectedProfile;

    [ObservableProperty]
    private ObservableCollection<SectorViewModel> _sectors = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public ProfilesViewModel(ISettingsRepository settings, SectorActionStore sectorActionStore, ILogger logger)
    {
        _settings = settings;
        _sectorActionStore = sectorActionStore;
        _logger = logger.ForContext<ProfilesViewModel>();

        // One view model per sector index from 0 to SectorCount - 1 is made once here; later loads
        // only overwrite their action fields, so the collection is not replaced.
        for (int i = 0; i < RadialMenuEngine.SectorCount; i++)
        {
            Sectors.Add(new SectorViewModel(i, LocalizationService.GetDirectionName(i)));
        }
    }

    /// <summary>
    /// Runs after the generated SelectedProfile setter changes the value; the load is started
    /// without awaiting, and LoadSectorsAsync catches its own errors. Clearing the selection leaves
    /// the current sector contents in place.
    /// </summary>
    partial void OnSelectedProfileChanged(ProfileSummary? value)
    {
        if (value != null)
        {
            _ = LoadSectorsAsync(value.ProfileId);
        }
    }

    [RelayCommand]
    private async Task LoadProfilesAsync()
    {
        // IsLoading stays true across the await and is reset in finally, even when the repository
        // throws.
        IsLoading = true;
        try
        {
            var profiles = await _settings.GetProfilesAsync();
            Profiles.Clear();
            foreach (var profile in profiles) Profiles.Add(profile);

            // Prefers the default profile, else the first; with an empty list the selection
            // becomes null. A changed selection starts a sector load through
            // OnSelectedProfileChanged.
            SelectedProfile = Profiles.FirstOrDefault(profile => profile.IsDefault) ?? Profiles.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load profiles");
            StatusMessage = LocalizationService.Format(
                "ProfilesPage.Status.LoadProfilesFailedFormat",
                ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task AddProfileAsync()
    {
        // The first profile added becomes the default, and its name counts from the current list
        // size: with 2 profiles the new name is formatted with 3. Its id is the next free one,
        // one past the highest listed.
        var newProfile = new ProfileSummary
        {
            ProfileId = Profiles.Count == 0 ? 1 : Profiles.Max(profile => profile.ProfileId) + 1,
            ProfileName = LocalizationService.Format(
                "ProfilesPage.Status.NewProfileNameFormat",
                Profiles.Count + 1),
            IsDefault = Profiles.Count == 0
        };

        try
        {
            // Only the name is written, under a key built from the id, so id 3 gives
            // profile_name_3; the list is then rebuilt from the repository rather than by adding
            // newProfile locally.
            await _settings.SaveSettingAsync($"profile_name_{newProfile.ProfileId}", newProfile.ProfileName);
            await LoadProfilesAsync();
            StatusMessage = LocalizationService.Format(
                "ProfilesPage.Status.ProfileAddedFormat",
                newProfile.ProfileName);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to add profile");
            StatusMessage = LocalizationService.Format(
                "ProfilesPage.Status.AddProfileFailedFormat",
                ex.Message);
        }
    }

    [RelayCommand]
    private async Task DeleteProfileAsync()
    {
        // Without a selection nothing happens; the default profile is refused with a message and
        // kept.
        if (SelectedProfile == null) return;
        if (SelectedProfile.IsDefault)
        {
            StatusMessage = LocalizationService.Get("ProfilesPage.Status.CannotDeleteDefault");
            return;
        }

        try
        {
            await _settings.DeleteProfileAsync(SelectedProfile.ProfileId);
            // The reload selects the default or first remaining profile, since the deleted one is
            // no longer listed.
            await LoadProfilesAsync();
            StatusMessage = LocalizationService.Get("ProfilesPage.Status.ProfileDeleted");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to delete profile");
            StatusMessage = LocalizationService.Format(
                "ProfilesPage.Status.DeleteProfileFailedFormat",
                ex.Message);
        }
    }

    /// <summary>Reads the selected profile's sectors again, as after an edit.</summary>
    public Task ReloadSectorsAsync() => SelectedProfile is null ? Task.CompletedTask : LoadSectorsAsync(SelectedProfile.ProfileId);

    private async Task LoadSectorsAsync(int profileId)
    {
        try
        {
            var actions = await _sectorActionStore.LoadForProfileAsync(profileId);
            // A load that finishes after the selection has moved on leaves the sectors alone.
            if (SelectedProfile?.ProfileId != profileId) return;
            // ToDictionary throws if two rows share a SectorIndex, which sends the load to the
            // catch block and resets every sector. Rows whose index has no matching sector are
            // ignored.
            var byIndex = actions.ToDictionary(row => row.SectorIndex);

            foreach (var sector in Sectors)
            {
                // A sector with a row shows its label, or Unassigned for a blank one, and a null
                // type or null params become empty strings; a sector without a row is cleared.
                if (byIndex.TryGetValue(sector.Index, out var action))
                {
                    sector.ActionLabel = string.IsNullOrWhiteSpace(action.ActionLabel)
                        ? "Unassigned"
                        : action.ActionLabel;
                    sector.ActionType = action.ActionType ?? string.Empty;
                    sector.ActionParams = action.ActionParams ?? string.Empty;
                }
                else
                {
                    sector.ActionLabel = "Unassigned";
                    sector.ActionType = string.Empty;
                    sector.ActionParams = string.Empty;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load sector actions. ProfileId={ProfileId}", profileId);
            StatusMessage = LocalizationService.Format(
                "ProfilesPage.Status.LoadSectorsFailedFormat",
                ex.Message);
            // A stale failure still reports its message but does not clear sectors that now belong
            // to the newer selection.
            if (SelectedProfile?.ProfileId != profileId) return;

            foreach (var sector in Sectors)
            {
                sector.ActionLabel = "Unassigned";
                sector.ActionType = string.Empty;
                sector.ActionParams = string.Empty;
            }
        }
    }
}
