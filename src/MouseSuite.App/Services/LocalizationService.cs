/*
 * Looks up the Settings Center's text in a single English table keyed by ordinal, case-sensitive
 * strings. Get returns the key itself when the key is absent, and Format passes that result to
 * string.Format with the current culture. The label and action-type helpers read the same table,
 * so they agree with what the pages display. Sector indexes reach their direction names through
 * DirectionKeys, whose order ties each index to a key.
 */
using System.Globalization;

namespace MouseSuite.App.Services;

/// <summary>
/// The Settings Center's text, by key. A key that is missing shows as itself, so a gap is visible
/// rather than blank.
/// </summary>
public static class LocalizationService
{
    /// <summary>The label the profiles view model gives a sector without an action.</summary>
    private const string UnassignedLabel = "Unassigned";

    /// <summary>
    /// Index 0 is up, and each step turns one eighth of a turn clockwise; GetDirectionName(3) reads
    /// Common.Direction.DownRight and gives Down right, while -1 or 8 give an empty string.
    /// </summary>
    private static readonly string[] DirectionKeys =
    [
        "Common.Direction.Up",
        "Common.Direction.UpRight",
        "Common.Direction.Right",
        "Common.Direction.DownRight",
        "Common.Direction.Down",
        "Common.Direction.DownLeft",
        "Common.Direction.Left",
        "Common.Direction.UpLeft",
    ];

    /// <summary>
    /// Lookups are ordinal, so a key must match case exactly; common.unassigned, for example,
    /// counts as missing and Get returns it unchanged. Entries whose names end in Format carry
    /// placeholders and are meant for Format, not Get.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["App.StartupFailed.Title"] = "Settings Center failed to start",
        ["App.StartupFailed.MessageFormat"] = "The Settings Center could not start.{0}{0}{1}",
        ["Common.Milliseconds"] = "ms",
        ["Common.Unassigned"] = UnassignedLabel,
        ["Common.Direction.Up"] = "Up",
        ["Common.Direction.UpRight"] = "Up right",
        ["Common.Direction.Right"] = "Right",
        ["Common.Direction.DownRight"] = "Down right",
        ["Common.Direction.Down"] = "Down",
        ["Common.Direction.DownLeft"] = "Down left",
        ["Common.Direction.Left"] = "Left",
        ["Common.Direction.UpLeft"] = "Up left",
        ["Common.ActionType.SHORTCUT"] = "Shortcut",
        ["Common.ActionType.URL"] = "Website",
        ["Common.ActionType.APP_LAUNCH"] = "App",
        ["Common.ActionType.MEDIA"] = "Media",
        ["Common.ActionType.MACRO"] = "Macro",
        ["Window.SettingsCenterTitle"] = "Smart Ring Settings Center",
        ["Window.Nav.Profiles"] = "Profiles",
        ["Window.Nav.Preferences"] = "Preferences",
        ["PreferencesPage.PageTitle"] = "Preferences",
        ["PreferencesPage.Trigger.Section"] = "Trigger",
        ["PreferencesPage.Hold.Title"] = "Hold threshold",
        ["PreferencesPage.Hold.Description"] = "How long the trigger must be held before the radial menu opens.",
        ["PreferencesPage.TriggerMode.Title"] = "Trigger mode",
        ["PreferencesPage.TriggerMode.Description"] = "How the action under the cursor is run.",
        ["PreferencesPage.TriggerMode.Release"] = "Run on release",
        ["PreferencesPage.TriggerMode.LeftClick"] = "Run on left click",
        ["PreferencesPage.TriggerButton.Title"] = "Trigger button",
        ["PreferencesPage.TriggerButton.Description"] = "The input that opens the radial menu.",
        ["PreferencesPage.TriggerButton.Current"] = "Current: AI key",
        ["PreferencesPage.TriggerButton.Source"] = "Source: Smart Ring AI key",
        ["PreferencesPage.TriggerButton.Status"] = "Status: active",
        ["PreferencesPage.TriggerButton.Note"] = "The trigger button is fixed to the AI key in this version.",
        ["PreferencesPage.Appearance.Section"] = "Appearance",
        ["PreferencesPage.Animation.Title"] = "Animation duration",
        ["PreferencesPage.Animation.Description"] = "How long the radial menu takes to appear.",
        ["PreferencesPage.Tooltip.Title"] = "Show tooltip",
        ["PreferencesPage.Tooltip.Description"] = "Show the hovered action's name in the radial menu.",
        ["PreferencesPage.System.Section"] = "System",
        ["PreferencesPage.Startup.Title"] = "Launch at startup",
        ["PreferencesPage.Startup.Description"] = "Start the Smart Ring agent when you sign in to Windows.",
        ["PreferencesPage.Status.HoldUpdated"] = "Hold threshold set to {0} ms.",
        ["PreferencesPage.Status.AnimationUpdated"] = "Animation duration set to {0} ms.",
        ["PreferencesPage.Status.TriggerModeRelease"] = "Actions now run when the trigger is released.",
        ["PreferencesPage.Status.TriggerModeLeftClick"] = "Actions now run on a left click.",
        ["PreferencesPage.Status.TooltipOn"] = "Tooltip turned on.",
        ["PreferencesPage.Status.TooltipOff"] = "Tooltip turned off.",
        ["PreferencesPage.Status.StartupEnabled"] = "The agent will start with Windows.",
        ["PreferencesPage.Status.StartupDisabled"] = "The agent will not start with Windows.",
        ["PreferencesPage.Status.StartupEnableBlocked"] = "Starting with Windows was blocked; check Startup apps in Windows Settings.",
        ["PreferencesPage.Status.StartupEnabledByPolicy"] = "Starting with Windows is turned on by policy.",
        ["PreferencesPage.Status.StartupDisabledByPolicy"] = "Starting with Windows is turned off by policy.",
        ["PreferencesPage.Toast.SaveHoldFailed"] = "The hold threshold could not be saved.",
        ["PreferencesPage.Toast.SaveAnimationFailed"] = "The animation duration could not be saved.",
        ["PreferencesPage.Toast.SaveTriggerModeFailed"] = "The trigger mode could not be saved.",
        ["PreferencesPage.Toast.SaveTooltipFailed"] = "The tooltip setting could not be saved.",
        ["PreferencesPage.Toast.UpdateStartupFailed"] = "Launch at startup could not be changed: {0}",
        ["PreferencesPage.Error.AgentNotFound"] = "MouseSuite.Agent.exe was not found. Looked in:{0}{1}",
        ["ProfilesPage.PageTitle"] = "Profiles",
        ["ProfilesPage.AddProfile"] = "Add profile",
        ["ProfilesPage.DeleteProfile"] = "Delete profile",
        ["ProfilesPage.SectorsTitle"] = "Sectors",
        ["ProfilesPage.DefaultBadge"] = "Default",
        ["ProfilesPage.Sector.ClickToAdd"] = "Click to add an action",
        ["ProfilesPage.Editor.Title"] = "Edit sector",
        ["ProfilesPage.Editor.Save"] = "Save",
        ["ProfilesPage.Editor.Clear"] = "Clear",
        ["ProfilesPage.Editor.Cancel"] = "Cancel",
        ["ProfilesPage.Editor.ActionType"] = "Action type",
        ["ProfilesPage.Editor.Label"] = "Label",
        ["ProfilesPage.Editor.KeySequence"] = "Key sequence (for example Ctrl+Shift+S)",
        ["ProfilesPage.Editor.Url"] = "URL",
        ["ProfilesPage.Editor.ExePath"] = "Program path",
        ["ProfilesPage.Editor.Args"] = "Arguments",
        ["ProfilesPage.Editor.MediaCommand"] = "Media key",
        ["ProfilesPage.Editor.Macro"] = "Macro steps, one a line (SHORTCUT Ctrl+C or DELAY 200)",
        ["ProfilesPage.Editor.Media.PlayPause"] = "Play / pause",
        ["ProfilesPage.Editor.Media.Previous"] = "Previous track",
        ["ProfilesPage.Editor.Media.Next"] = "Next track",
        ["ProfilesPage.Editor.Media.Mute"] = "Mute",
        ["ProfilesPage.Status.LoadProfilesFailedFormat"] = "Profiles could not be loaded: {0}",
        ["ProfilesPage.Status.LoadSectorsFailedFormat"] = "Sectors could not be loaded: {0}",
        ["ProfilesPage.Status.NewProfileNameFormat"] = "Profile {0}",
        ["ProfilesPage.Status.ProfileAddedFormat"] = "Added {0}.",
        ["ProfilesPage.Status.AddProfileFailedFormat"] = "The profile could not be added: {0}",
        ["ProfilesPage.Status.CannotDeleteDefault"] = "The default profile cannot be deleted.",
        ["ProfilesPage.Status.ProfileDeleted"] = "Profile deleted.",
        ["ProfilesPage.Status.DeleteProfileFailedFormat"] = "The profile could not be deleted: {0}",
        ["ProfilesPage.Status.SectorSavedFormat"] = "Saved {0}.",
        ["ProfilesPage.Status.SectorCleared"] = "Sector cleared.",
    };

    /// <summary>
    /// A missing key comes back unchanged, so Get("ProfilesPage.Unknown") puts ProfilesPage.Unknown
    /// on screen and the gap stays visible.
    /// </summary>
    public static string Get(string key) => English.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// For a missing key the key itself becomes the format string; giving fewer arguments than the
    /// text has placeholders throws FormatException, for example SectorSavedFormat called with no
    /// argument.
    /// </summary>
    public static string Format(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>True for the label a sector without an action carries.</summary>
    public static bool IsUnassignedLabel(string? label)
    {
        // A null label matches neither string and returns false; the constant and the looked-up
        // text are both checked, and as the table stands they are equal.
        return string.Equals(label, UnassignedLabel, StringComparison.Ordinal)
            || string.Equals(label, Get("Common.Unassigned"), StringComparison.Ordinal);
    }

    /// <summary>A name for each of the five action types, ignoring case; empty for none.</summary>
    public static string GetActionTypeDisplayName(string? actionType)
    {
        // Null, empty or whitespace-only input gives an empty name rather than a lookup.
        if (string.IsNullOrWhiteSpace(actionType))
        {
            return string.Empty;
        }

        // Case and surrounding spaces are normalized: " url " becomes the key
        // Common.ActionType.URL and shows as Website.
        var key = $"Common.ActionType.{actionType.Trim().ToUpperInvariant()}";
        // Reads the table directly instead of through Get, so an unknown type is returned as it
        // was passed in (for example "Gesture" stays "Gesture"), not as the built key.
        return English.TryGetValue(key, out var text) ? text : actionType;
    }

    /// <summary>The eight directions, clockwise from up, as the sector glyphs run.</summary>
    public static string GetDirectionName(int index) => index is >= 0 and < 8 ? Get(DirectionKeys[index]) : string.Empty;
}
