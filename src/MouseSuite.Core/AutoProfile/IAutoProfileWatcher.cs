namespace MouseSuite.Core.AutoProfile;

/// <summary>Switches the profile the agent runs to follow the program in the foreground.</summary>
public interface IAutoProfileWatcher
{
    /// <summary>Starts watching; the watch ends when <paramref name="cancellationToken"/> is cancelled.</summary>
    Task StartAsync(CancellationToken cancellationToken = default);
}
