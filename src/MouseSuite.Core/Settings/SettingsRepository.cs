using Dapper;
using Microsoft.Data.Sqlite;
using MouseSuite.Core.Menu;
using Serilog;

namespace MouseSuite.Core.Settings;

/// <summary>
/// Settings and profiles in the shared SQLite database. Values are cached in memory so that
/// <see cref="GetSetting"/> never touches the disk; a change another process commits is noticed by
/// a <see cref="DatabaseConfigurationChangeMonitor"/>, the cache is reloaded and
/// <see cref="SettingsChanged"/> is raised for each key whose value differs.
/// </summary>
public sealed class SettingsRepository : ISettingsRepository, IDisposable
{
    private const string ProfileNamePrefix = "profile_name_";
    private const string SectorsSeededKey = "default_sectors_seeded";
    private readonly ILogger _logger;
    private readonly string _dbPath;
    /// <summary>
    /// Serializes writes and reloads, so a reload never sees a value that a save has written but
    /// not yet put in the cache.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly object _cacheSync = new();
    private Dictionary<string, string> _cache = new(StringComparer.Ordinal);
    private DatabaseConfigurationChangeMonitor? _changeMonitor;

    public SettingsRepository(ILogger logger, string? dbPath = null)
    {
        _logger = logger.ForContext<SettingsRepository>();
        // A blank path falls back to the shared application database, as SectorActionStore does.
        _dbPath = string.IsNullOrWhiteSpace(dbPath) ? MouseSuiteAppDataPaths.DatabasePath : dbPath;
    }

    /// <inheritdoc />
    public event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

    /// <inheritdoc />
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // No await here resumes on the caller's context: the overlay preview blocks its UI thread
        // on this task.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                using var connection = OpenConnection();
                using var tx = connection.BeginTransaction();
                connection.Execute(
                    """
                    CREATE TABLE IF NOT EXISTS settings (
                        key TEXT PRIMARY KEY NOT NULL,
                        value TEXT NOT NULL);
                    CREATE TABLE IF NOT EXISTS actions (
                        action_id INTEGER PRIMARY KEY AUTOINCREMENT,
                        action_type TEXT,
                        action_label TEXT,
                        action_params TEXT,
                        icon_path TEXT);
                    CREATE TABLE IF NOT EXISTS sectors (
                        profile_id INTEGER NOT NULL,
                        sector_index INTEGER NOT NULL,
                        action_id INTEGER REFERENCES actions(action_id),
                        is_user_customized INTEGER NOT NULL DEFAULT 0,
                        PRIMARY KEY (profile_id, sector_index));
                    """,
                    transaction: tx);
                // Profile 1 exists after the first initialize and is the default unless another
                // one was chosen; existing values are kept.
                connection.Execute(
                    "INSERT OR IGNORE INTO settings (key, value) VALUES (@key, @value)",
                    new[]
                    {
                        new { key = ProfileNamePrefix + "1", value = "Default" },
                        new { key = "default_profile_id", value = "1" },
                    },
                    tx);
                SeedDefaultSectors(connection, tx);
                tx.Commit();
            }, cancellationToken).ConfigureAwait(false);

            // The monitor takes its baseline before the cache is loaded, so nothing committed
            // between the two is missed.
            _changeMonitor ??= CreateChangeMonitor();
            var loaded = await Task.Run(LoadAll, cancellationToken).ConfigureAwait(false);
            lock (_cacheSync)
            {
                _cache = loaded;
            }

            _logger.Information("Settings repository initialized. DbPath={DbPath}, SettingCount={SettingCount}", _dbPath, loaded.Count);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <inheritdoc />
    public string GetSetting(string key, string defaultValue)
    {
        lock (_cacheSync)
        {
            return _cache.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }

    /// <inheritdoc />
    public async Task SaveSettingAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await _writeLock.WaitAsync(cancellationToken);
        bool changed;
        try
        {
            await Task.Run(() =>
            {
                using var connection = OpenConnection();
                connection.Execute(
                    "INSERT INTO settings (key, value) VALUES (@key, @value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                    new { key, value });
            }, cancellationToken);

            lock (_cacheSync)
            {
                changed = !_cache.TryGetValue(key, out var previous) || previous != value;
                _cache[key] = value;
            }
        }
        finally
        {
            _writeLock.Release();
        }

        // Raised after the lock is released, so a handler may save again, and before this task
        // completes.
        if (changed)
        {
            RaiseSettingsChanged(key, value);
        }
    }

    /// <inheritdoc />
    public async Task DeleteProfileAsync(int profileId, CancellationToken cancellationToken = default)
    {
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await Task.Run(() =>
            {
                using var connection = OpenConnection();
                using var tx = connection.BeginTransaction();
                connection.Execute("DELETE FROM settings WHERE key = @key", new { key = ProfileNamePrefix + profileId }, tx);
                connection.Execute("DELETE FROM sectors WHERE profile_id = @profileId", new { profileId }, tx);
                tx.Commit();
            }, cancellationToken);

            lock (_cacheSync)
            {
                _cache.Remove(ProfileNamePrefix + profileId);
            }
        }
        finally
        {
            _writeLock.Release();
        }

        _logger.Information("Profile deleted. ProfileId={ProfileId}", profileId);
    }

    /// <inheritdoc />
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Every write holds the lock until it is on disk, so taking it once means none is pending.
        await _writeLock.WaitAsync(cancellationToken);
        _writeLock.Release();
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ProfileSummary>> GetProfilesAsync(CancellationToken cancellationToken = default)
    {
        var defaultProfileId = GetSetting("default_profile_id", "1");
        List<ProfileSummary> profiles;
        lock (_cacheSync)
        {
            profiles = _cache
                .Where(entry => entry.Key.StartsWith(ProfileNamePrefix, StringComparison.Ordinal))
                .Select(entry => (Id: int.TryParse(entry.Key[ProfileNamePrefix.Length..], out var id) ? id : -1, Name: entry.Value))
                .Where(entry => entry.Id >= 0)
                .OrderBy(entry => entry.Id)
                .Select(entry => new ProfileSummary
                {
                    ProfileId = entry.Id,
                    ProfileName = entry.Name,
                    IsDefault = entry.Id.ToString() == defaultProfileId
                })
                .ToList();
        }

        return Task.FromResult<IReadOnlyList<ProfileSummary>>(profiles);
    }

    public void Dispose()
    {
        _changeMonitor?.Dispose();
        _changeMonitor = null;
    }

    private DatabaseConfigurationChangeMonitor CreateChangeMonitor()
    {
        var monitor = new DatabaseConfigurationChangeMonitor(_logger, _dbPath);
        monitor.ConfigurationChanged += (_, _) => ReloadFromDatabase();
        return monitor;
    }

    /// <summary>
    /// Reads every setting again and raises <see cref="SettingsChanged"/> for each key that was
    /// added or whose value differs from the cache.
    /// </summary>
    private void ReloadFromDatabase()
    {
        List<KeyValuePair<string, string>> changes;
        _writeLock.Wait();
        try
        {
            var loaded = LoadAll();
            lock (_cacheSync)
            {
                changes = loaded
                    .Where(entry => !_cache.TryGetValue(entry.Key, out var cached) || cached != entry.Value)
                    .ToList();
                _cache = loaded;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Reloading settings after an external change failed.");
            return;
        }
        finally
        {
            _writeLock.Release();
        }

        foreach (var change in changes)
        {
            _logger.Information("External setting change. Key={Key}, Value={Value}", change.Key, change.Value);
            RaiseSettingsChanged(change.Key, change.Value);
        }
    }

    private void RaiseSettingsChanged(string key, string value)
    {
        SettingsChanged?.Invoke(this, new SettingsChangedEventArgs { Key = key, Value = value });
    }

    /// <summary>
    /// Gives profile 1 the default action of each petal, once: the flag keeps sectors the user
    /// cleared from being filled again.
    /// </summary>
    private static void SeedDefaultSectors(SqliteConnection connection, SqliteTransaction tx)
    {
        if (connection.ExecuteScalar<long>("SELECT COUNT(*) FROM settings WHERE key = @key", new { key = SectorsSeededKey }, tx) > 0)
        {
            return;
        }

        for (var sectorIndex = 0; sectorIndex < RadialMenuEngine.SectorCount; sectorIndex++)
        {
            var (actionType, actionParams) = RadialMenuVisualConfiguration.GetDefaultAction(sectorIndex);
            var actionId = connection.ExecuteScalar<long>(
                "INSERT INTO actions (action_type, action_label, action_params, icon_path) VALUES (@actionType, @actionLabel, @actionParams, NULL); SELECT last_insert_rowid();",
                new { actionType, actionLabel = RadialMenuVisualConfiguration.GetLocalizedDefaultLabel(sectorIndex), actionParams },
                tx);
            connection.Execute(
                "INSERT OR IGNORE INTO sectors (profile_id, sector_index, action_id, is_user_customized) VALUES (@profileId, @sectorIndex, @actionId, @isUserCustomized)",
                new { profileId = 1, sectorIndex, actionId, isUserCustomized = 0 },
                tx);
        }

        connection.Execute("INSERT INTO settings (key, value) VALUES (@key, @value)", new { key = SectorsSeededKey, value = "true" }, tx);
    }

    private Dictionary<string, string> LoadAll()
    {
        using var connection = OpenConnection();
        return connection
            .Query<(string Key, string Value)>("SELECT key, value FROM settings")
            .ToDictionary(row => row.Key, row => row.Value, StringComparer.Ordinal);
    }

    private SqliteConnection OpenConnection()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        var connection = new SqliteConnection($"Data Source={_dbPath};Pooling=False");
        connection.Open();
        connection.Execute("PRAGMA foreign_keys = ON");
        connection.Execute("PRAGMA journal_mode = WAL");
        return connection;
    }
}
