namespace MouseSuite.Agent;

/// <summary>
/// Carries localized tray menu labels and notification text for a supported UI culture.
/// </summary>
internal sealed class TrayStrings
{
    /// <summary>
    /// Gets the tray settings-center menu label.
    /// </summary>
    public required string SettingsCenterMenu { get; init; }

    /// <summary>
    /// Gets the tray tooltip toggle label.
    /// </summary>
    public required string ShowTooltipMenu { get; init; }

    /// <summary>
    /// Gets the tray launch-at-startup menu label.
    /// </summary>
    public required string LaunchAtStartupMenu { get; init; }

    /// <summary>
    /// Gets the tray about menu label.
    /// </summary>
    public required string AboutMenu { get; init; }

    /// <summary>
    /// Gets the tray exit menu label.
    /// </summary>
    public required string ExitMenu { get; init; }

    /// <summary>
    /// Gets the not-connected settings balloon title.
    /// </summary>
    public required string SettingsUnavailableTitle { get; init; }

    /// <summary>
    /// Gets the not-connected settings balloon body.
    /// </summary>
    public required string SettingsUnavailableMessage { get; init; }

    /// <summary>
    /// Gets the settings executable missing title.
    /// </summary>
    public required string SettingsNotFoundTitle { get; init; }

    /// <summary>
    /// Gets the settings executable missing message format.
    /// </summary>
    public required string SettingsNotFoundMessageFormat { get; init; }

    /// <summary>
    /// Gets the settings launch failure title.
    /// </summary>
    public required string SettingsLaunchFailedTitle { get; init; }

    /// <summary>
    /// Gets the settings launch failure message format.
    /// </summary>
    public required string SettingsLaunchFailedMessageFormat { get; init; }

    /// <summary>
    /// Gets the immediate-settings-exit failure title.
    /// </summary>
    public required string SettingsClosedImmediatelyTitle { get; init; }

    /// <summary>
    /// Gets the immediate-settings-exit failure message format.
    /// </summary>
    public required string SettingsClosedImmediatelyMessageFormat { get; init; }

    /// <summary>
    /// Gets the about dialog title.
    /// </summary>
    public required string AboutTitle { get; init; }

    /// <summary>
    /// Gets the about dialog message format.
    /// </summary>
    public required string AboutMessageFormat { get; init; }

    /// <summary>
    /// Gets the startup failure title.
    /// </summary>
    public required string StartupFailedTitle { get; init; }

    /// <summary>
    /// Gets the startup failure message format.
    /// </summary>
    public required string StartupFailedMessageFormat { get; init; }

    /// <summary>
    /// Gets the first-run tray onboarding balloon message.
    /// </summary>
    public required string TrayOnboardingMessage { get; init; }
}
