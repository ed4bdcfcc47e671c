namespace MouseSuite.Core.Settings;

/// <summary>
/// The policy setting that can switch the Settings Center off.
/// </summary>
public static class SettingsCenterAvailability
{
    /// <summary>On unless <c>settings_center_enabled</c> is <c>false</c>.</summary>
    public static bool IsEnabled(ISettingsRepository settingsRepository)
    {
        return !string.Equals(
            settingsRepository.GetSetting("settings_center_enabled", "true"),
            "false",
            StringComparison.OrdinalIgnoreCase);
    }
}
