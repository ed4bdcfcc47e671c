namespace MouseSuite.Core.Menu;

/// <summary>How one petal is drawn: its icon under <c>Assets/Icons/{IconName}.svg</c> and the icon's scale.</summary>
public sealed record RadialMenuPetalVisual(string IconName, double IconScale);

/// <summary>
/// The 8 petals as both the overlay and the Settings Center's radial menu draw them, clockwise
/// from up, with the default action each label names. Profile 1 is seeded with these actions.
/// </summary>
public static class RadialMenuVisualConfiguration
{
    private static readonly (string Label, RadialMenuPetalVisual Visual, string ActionType, string ActionParams)[] Petals =
    [
        ("Screenshot", new("icon_screenshot", 1.0), "SHORTCUT", """{"key_sequence":"Win+Shift+S"}"""),
        ("Copy", new("icon_copy", 1.0), "SHORTCUT", """{"key_sequence":"Ctrl+C"}"""),
        ("Paste", new("icon_paste", 1.0), "SHORTCUT", """{"key_sequence":"Ctrl+V"}"""),
        ("Next Track", new("icon_next_track", 1.0), "MEDIA", """{"command":"NEXT_TRACK"}"""),
        ("Play/Pause", new("icon_play_pause", 1.1), "MEDIA", """{"command":"PLAY_PAUSE"}"""),
        ("Previous Track", new("icon_prev_track", 1.0), "MEDIA", """{"command":"PREV_TRACK"}"""),
        ("Show Desktop", new("icon_desktop", 1.0), "SHORTCUT", """{"key_sequence":"Win+D"}"""),
        ("Undo", new("icon_undo", 1.0), "SHORTCUT", """{"key_sequence":"Ctrl+Z"}"""),
    ];

    /// <summary>Gets the z-order a petal has when it is neither hovered nor pressed.</summary>
    public static int GetBaseZIndex(int index) => 10 + index;

    public static RadialMenuPetalVisual GetPetalVisual(int index) => Petals[index].Visual;

    public static string GetLocalizedDefaultLabel(int index) => Petals[index].Label;

    /// <summary>Gets the default action of a petal: its type and stored JSON parameters.</summary>
    public static (string ActionType, string ActionParams) GetDefaultAction(int index) => (Petals[index].ActionType, Petals[index].ActionParams);
}
