/*
 * Gives each test its own freshly created folder under the temp directory to hold a database file,
 * and deletes the folder and its contents on dispose.
 */
using Serilog;

namespace MouseSuite.Tests;

/// <summary>A database file in a folder of its own, removed after the test.</summary>
internal sealed class TestDatabase : IDisposable
{
    /// <summary>
    /// Logger.None discards every event, so tests produce no log output.
    /// </summary>
    public static readonly ILogger Logger = Serilog.Core.Logger.None;

    /// <summary>
    /// A new GUID per instance keeps tests that run in parallel off each other's files.
    /// </summary>
    private readonly string _directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mousesuite-tests", Guid.NewGuid().ToString("N"));

    public TestDatabase()
    {
        Directory.CreateDirectory(_directory);
    }

    /// <summary>
    /// Only the path is fixed here. The file itself is created by whatever opens it.
    /// </summary>
    public string Path => System.IO.Path.Combine(_directory, "mousesuite.db");

    public void Dispose()
    {
        try
        {
            // An IOException during deletion is swallowed, so a file still in use does not fail
            // the test. Other exception types still propagate.
            Directory.Delete(_directory, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
