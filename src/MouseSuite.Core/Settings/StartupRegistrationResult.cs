namespace MouseSuite.Core.Settings;

/// <summary>
/// The agent's launch-at-startup state as read back after a change, which can differ from the
/// request.
/// </summary>
public sealed class StartupRegistrationResult
{
    /// <summary>Gets whether the agent starts with Windows.</summary>
    public required bool IsEnabled { get; init; }

    /// <summary>Gets whether the state is set by policy and cannot be changed by the user.</summary>
    public required bool IsManagedByPolicy { get; init; }
}
