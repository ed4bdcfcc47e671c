namespace MouseSuite.Agent;

/// <summary>Activation context for the current Agent process.</summary>
internal sealed class AgentActivationContext
{
    /// <summary>Indicates whether Agent is running with package identity.</summary>
    public required bool IsPackaged { get; init; }

    /// <summary>Indicates whether activation came from package startup.</summary>
    public required bool IsStartupTaskActivation { get; init; }
}
