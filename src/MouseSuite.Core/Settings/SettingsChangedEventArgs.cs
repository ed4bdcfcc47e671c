namespace MouseSuite.Core.Settings;

/// <summary>
/// Describes one setting whose stored value changed, in this process or in another one.
/// </summary>
public sealed class SettingsChangedEventArgs : EventArgs
{
    /// <summary>Gets the setting key, for example <c>hold_threshold_ms</c>.</summary>
    public required string Key { get; init; }

    /// <summary>Gets the new stored value.</summary>
    public required string? Value { get; init; }
}
