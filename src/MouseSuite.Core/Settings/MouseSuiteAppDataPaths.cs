namespace MouseSuite.Core.Settings;

/// <summary>
/// Where the agent and the Settings Center keep their shared files: a MouseSuite folder under the
/// user's local application data holding the database, the Logs folder and the lock and flag files.
/// </summary>
public static class MouseSuiteAppDataPaths
{
    /// <summary>Gets the MouseSuite folder under the user's local application data.</summary>
    public static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MouseSuite");

    /// <summary>Gets the SQLite database file that both programs open.</summary>
    public static string DatabasePath => GetDataFilePath("mousesuite.db");

    /// <summary>Gets the folder the Serilog file sinks write to.</summary>
    public static string LogsDirectory => Path.Combine(RootDirectory, "Logs");

    /// <summary>Gets the path of a data file, such as a lock or flag file, in the MouseSuite folder.</summary>
    public static string GetDataFilePath(string fileName) => Path.Combine(RootDirectory, fileName);
}
