namespace MouseSuite.Core.Settings;

/// <summary>
/// Notices that the shared database changed, whichever process or connection committed the change.
/// </summary>
public interface IConfigurationChangeMonitor
{
    /// <summary>Raised on a worker thread after a commit to the database was noticed.</summary>
    event EventHandler? ConfigurationChanged;
}
