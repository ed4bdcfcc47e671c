namespace MouseSuite.Core.Settings;

/// <summary>
/// The physical input that opens the radial menu while it is held. Stored in <c>trigger_button</c>
/// under its enum name.
/// </summary>
public enum TriggerButton
{
    RightButton,
    Middle,
    /// <summary>The keyboard's AI key, which Windows reports as F23 pressed with Win and Shift.</summary>
    AiKey,
    Button4,
    Button5,
}
