using System.Globalization;

namespace MouseSuite.Core.Settings;

/// <summary>
/// The one set of rules by which the agent and the Settings Center read and write the trigger
/// settings.
/// </summary>
public static class TriggerSettingRules
{
    public const int DefaultHoldThresholdMs = 150;
    public const int MinHoldThresholdMs = 100;
    public const int MaxHoldThresholdMs = 2000;

    /// <summary>
    /// Text that is not an integer gives the default; an integer is brought into 100..2000.
    /// </summary>
    public static int ParseHoldThreshold(string? value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? NormalizeHoldThreshold(parsed)
            : DefaultHoldThresholdMs;
    }

    /// <summary>Brings a threshold into the slider's range of 100..2000 ms.</summary>
    public static int NormalizeHoldThreshold(int value) => Math.Clamp(value, MinHoldThresholdMs, MaxHoldThresholdMs);

    /// <summary>Parses a stored button name ignoring case; anything else gives <see cref="TriggerButton.RightButton"/>.</summary>
    public static TriggerButton ParseTriggerButton(string? value)
    {
        TriggerButton triggerButton = TriggerButton.RightButton;
        return TryParseTriggerButton(value, ref triggerButton) ? triggerButton : TriggerButton.RightButton;
    }

    /// <summary>Writes a button as it is stored: its enum name.</summary>
    public static string FormatTriggerButton(TriggerButton triggerButton) => triggerButton.ToString();

    /// <summary>
    /// Sets <paramref name="triggerButton"/> and returns true when the text names a button, ignoring
    /// case; otherwise leaves it as it was.
    /// </summary>
    public static bool TryParseTriggerButton(string? value, ref TriggerButton triggerButton)
    {
        var trimmed = value?.Trim();
        // Enum.TryParse would also accept numbers such as "2"; only names count here.
        var match = Enum.GetNames<TriggerButton>()
            .FirstOrDefault(name => string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return false;
        }

        triggerButton = Enum.Parse<TriggerButton>(match);
        return true;
    }
}
