namespace MouseSuite.Core.Settings;

/// <summary>
/// Key/value settings and profiles stored in the shared SQLite database.
/// </summary>
public interface ISettingsRepository
{
    /// <summary>
    /// Raised once for each key whose value changed, synchronously within a save made through this
    /// instance, and from a worker thread for changes another process made to the database.
    /// </summary>
    event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

    /// <summary>Creates the schema if absent, makes profile 1 exist and loads the settings.</summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns the stored value of a setting, or <paramref name="defaultValue"/> when none is stored.</summary>
    string GetSetting(string key, string defaultValue);

    /// <summary>Stores a setting and raises <see cref="SettingsChanged"/> for it before returning.</summary>
    Task SaveSettingAsync(string key, string value, CancellationToken cancellationToken = default);

    /// <summary>Removes a profile: its name setting and its sectors.</summary>
    Task DeleteProfileAsync(int profileId, CancellationToken cancellationToken = default);

    /// <summary>Completes any write still pending.</summary>
    Task FlushAsync(CancellationToken cancellationToken = default);

    /// <summary>Lists the profiles ordered by id, the default one marked.</summary>
    Task<IReadOnlyList<ProfileSummary>> GetProfilesAsync(CancellationToken cancellationToken = default);
}
