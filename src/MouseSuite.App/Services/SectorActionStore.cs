/*
 * Persists per-profile sector action assignments in a local SQLite database through Dapper. Each
 * public call runs on a thread-pool task and opens its own connection. Any failure is logged and
 * then rethrown with its original stack. Loading joins sectors to their actions, saving writes a
 * new action row and points the sector at it, and clearing detaches the action from the sector.
 * Writes run inside a transaction.
 */
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using MouseSuite.Core.Settings;
using Serilog;

namespace MouseSuite.App.Services;

public sealed class SectorActionStore
{
    private readonly ILogger _logger;
    private readonly string _dbPath;

    public SectorActionStore(ILogger logger, string? dbPath = null)
    {
        _logger = logger.ForContext<SectorActionStore>();
        // A null or blank path falls back to the shared app-data database path.
        _dbPath = string.IsNullOrWhiteSpace(dbPath) ? MouseSuiteAppDataPaths.DatabasePath : dbPath;
    }

    public async Task<IReadOnlyList<SectorActionRecord>> LoadForProfileAsync(int profileId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await Task.Run(() =>
            {
                using var connection = OpenConnection();
                // The LEFT JOIN keeps sectors with no action, and COALESCE turns their missing
                // columns into empty strings. The aliases match the record's property names so
                // Dapper can map them.
                return connection.Query<SectorActionRecord>(
                    """
                    SELECT
                        s.sector_index AS SectorIndex,
                        COALESCE(a.action_label, '') AS ActionLabel,
                        COALESCE(a.action_type, '') AS ActionType,
                        COALESCE(a.action_params, '') AS ActionParams
                    FROM sectors s
                    LEFT JOIN actions a ON a.action_id = s.action_id
                    WHERE s.profile_id = @profileId
                    ORDER BY s.sector_index ASC
                    """,
                    new { profileId }).ToList();
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "載入扇區動作失敗。ProfileId={ProfileId}", profileId);
            throw;
        }
    }

    public async Task SaveAsync(int profileId, int sectorIndex, string? actionType, string? actionLabel, string? actionParams, CancellationToken cancellationToken = default)
    {
        try
        {
            await Task.Run(() =>
            {
                using var connection = OpenConnection();
                using var tx = connection.BeginTransaction();

                // The insert and last_insert_rowid run in one command on this connection, so the
                // id returned is the row just inserted.
                var actionId = connection.ExecuteScalar<long>(
                    "INSERT INTO actions (action_type, action_label, action_params, icon_path) VALUES (@actionType, @actionLabel, @actionParams, NULL); SELECT last_insert_rowid();",
                    new { actionType, actionLabel, actionParams },
                    tx);

                var updated = connection.Execute(
                    "UPDATE sectors SET action_id = @actionId, is_user_customized = 1 WHERE profile_id = @profileId AND sector_index = @sectorIndex",
                    new { actionId, profileId, sectorIndex },
                    tx);

                // No matching row means the sector does not exist yet for this profile, so it is
                // created pointing at the new action.
                if (updated == 0)
                {
                    connection.Execute(
                        "INSERT INTO sectors (profile_id, sector_index, action_id, is_user_customized) VALUES (@profileId, @sectorIndex, @actionId, 1)",
                        new { profileId, sectorIndex, actionId },
                        tx);
                }

                // Until Commit, disposing the transaction on an exception rolls it back, so the
                // action row and the sector change land together or not at all.
                tx.Commit();
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "儲存扇區動作失敗。ProfileId={ProfileId} SectorIndex={SectorIndex} ActionType={ActionType}",
                profileId, sectorIndex, actionType);
            throw;
        }
    }

    public async Task ClearAsync(int profileId, int sectorIndex, CancellationToken cancellationToken = default)
    {
        try
        {
            await Task.Run(() =>
            {
                using var connection = OpenConnection();
                using var tx = connection.BeginTransaction();

                // The sector stays marked as user-customized but has no action. Nothing happens if
                // the sector row does not exist.
                connection.Execute(
                    "UPDATE sectors SET action_id = NULL, is_user_customized = 1 WHERE profile_id = @profileId AND sector_index = @sectorIndex",
                    new { profileId, sectorIndex },
                    tx);

                tx.Commit();
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "清除扇區動作失敗。ProfileId={ProfileId} SectorIndex={SectorIndex}", profileId, sectorIndex);
            throw;
        }
    }

    private SqliteConnection OpenConnection()
    {
        // Creates the database folder if needed. Pooling is off, so disposing the connection
        // releases the file.
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        var connection = new SqliteConnection($"Data Source={_dbPath};Pooling=False");
        connection.Open();
        connection.Execute("PRAGMA foreign_keys = ON");
        connection.Execute("PRAGMA journal_mode = WAL");
        return connection;
    }
}

public sealed class SectorActionRecord
{
    public int SectorIndex { get; init; }
    public string ActionLabel { get; init; } = string.Empty;
    public string ActionType { get; init; } = string.Empty;
    public string ActionParams { get; init; } = string.Empty;
}
