using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;

namespace MouseSuite.Core.Settings;

/// <summary>
/// Polls SQLite's <c>PRAGMA data_version</c> on one connection of its own. The number changes
/// whenever another connection, in this process or another, commits to the database, which is how
/// a change saved by the Settings Center reaches the agent and the other way round.
/// </summary>
public sealed class DatabaseConfigurationChangeMonitor : IConfigurationChangeMonitor, IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private readonly ILogger _logger;
    private readonly string _dbPath;
    private readonly object _sync = new();
    private readonly Timer _timer;
    private SqliteConnection? _connection;
    private long? _lastDataVersion;
    private bool _disposed;

    public DatabaseConfigurationChangeMonitor(ILogger logger, string? dbPath = null)
    {
        _logger = logger.ForContext<DatabaseConfigurationChangeMonitor>();
        _dbPath = string.IsNullOrWhiteSpace(dbPath) ? MouseSuiteAppDataPaths.DatabasePath : dbPath;
        // The first poll runs here, so a commit made right after construction is already a
        // change against this baseline.
        Poll();
        _timer = new Timer(_ => Poll(), null, PollInterval, PollInterval);
    }

    /// <inheritdoc />
    public event EventHandler? ConfigurationChanged;

    private void Poll()
    {
        // A tick that arrives while the previous one still runs is skipped.
        if (!Monitor.TryEnter(_sync))
        {
            return;
        }

        bool changed;
        try
        {
            if (_disposed)
            {
                return;
            }

            // Until the database file exists there is nothing to watch; opening it here would
            // create an empty file.
            if (_connection is null)
            {
                if (!File.Exists(_dbPath))
                {
                    return;
                }

                _connection = new SqliteConnection($"Data Source={_dbPath};Pooling=False");
                _connection.Open();
            }

            var dataVersion = _connection.ExecuteScalar<long>("PRAGMA data_version");
            changed = _lastDataVersion is not null && _lastDataVersion != dataVersion;
            _lastDataVersion = dataVersion;
        }
        catch (Exception ex)
        {
            // The connection is opened again on the next tick, with a new baseline.
            _logger.Warning(ex, "Database change poll failed. DbPath={DbPath}", _dbPath);
            _connection?.Dispose();
            _connection = null;
            _lastDataVersion = null;
            changed = false;
        }
        finally
        {
            Monitor.Exit(_sync);
        }

        if (changed)
        {
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _timer?.Dispose();
            _connection?.Dispose();
            _connection = null;
        }
    }
}
