namespace MouseSuite.Core.Actions;

/// <summary>Runs the action assigned to a sector of a profile.</summary>
public interface IActionDispatcher
{
    /// <summary>
    /// Runs the action of sector <paramref name="sectorIndex"/> (0..7) in profile
    /// <paramref name="profileId"/>. Failures are logged, not thrown.
    /// </summary>
    Task ExecuteByIndexAsync(int sectorIndex, int profileId);
}
