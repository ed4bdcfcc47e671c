/*
 * Runs one sector's action. The first call for a profile reads all of that profile's sector rows
 * into a shared per-profile dictionary, and later calls look the sector up there. The stored type
 * and JSON become a typed record, and the record's runtime type picks which of the five injected
 * executors runs it. The change monitor's event empties the whole cache, so the next call for any
 * profile reads the database again.
 */
using System.Collections.Concurrent;
using Dapper;
using Microsoft.Data.Sqlite;
using MouseSuite.Core.Settings;
using Serilog;

namespace MouseSuite.Core.Actions;

/// <summary>
/// Reads a sector's action from the <c>sectors</c>/<c>actions</c> rows the Settings Center writes,
/// normalizes its payload and hands it to the executor for its type. Each profile's rows are kept
/// in memory after the first read and dropped when the database changes, so an edit is run on the
/// next release.
/// </summary>
public sealed class ActionDispatcher : IActionDispatcher
{
    private readonly string _databasePath;
    private readonly ILogger _logger;
    private readonly IShortcutActionExecutor _shortcutExecutor;
    private readonly IUrlActionExecutor _urlExecutor;
    private readonly IAppLaunchActionExecutor _appLaunchExecutor;
    private readonly IMediaActionExecutor _mediaExecutor;
    private readonly IMacroActionExecutor _macroExecutor;
    /// <summary>
    /// Maps a profile id to its rows, keyed by sector index. Several threads can read and fill it
    /// without a lock.
    /// </summary>
    private readonly ConcurrentDictionary<int, IReadOnlyDictionary<int, SectorActionRow>> _profileCache = new();

    public ActionDispatcher(
        string databasePath,
        ILogger logger,
        IShortcutActionExecutor shortcutExecutor,
        IUrlActionExecutor urlExecutor,
        IAppLaunchActionExecutor appLaunchExecutor,
        IMediaActionExecutor mediaExecutor,
        IMacroActionExecutor macroExecutor,
        IConfigurationChangeMonitor configurationChangeMonitor)
    {
        _databasePath = databasePath;
        _logger = logger.ForContext<ActionDispatcher>();
        _shortcutExecutor = shortcutExecutor;
        _urlExecutor = urlExecutor;
        _appLaunchExecutor = appLaunchExecutor;
        _mediaExecutor = mediaExecutor;
        _macroExecutor = macroExecutor;
        // Every profile is dropped, not just the edited one. The handler is never removed, so the
        // monitor holds a reference to this dispatcher for as long as it lives.
        configurationChangeMonitor.ConfigurationChanged += (_, _) => _profileCache.Clear();
    }

    /// <inheritdoc />
    public async Task ExecuteByIndexAsync(int sectorIndex, int profileId)
    {
        try
        {
            // If LoadProfile throws, nothing is stored and the next call tries again. Two calls
            // racing on a new profile may each load it, but only one result is kept.
            var sectors = _profileCache.GetOrAdd(profileId, LoadProfile);
            // The LEFT JOIN yields a null type for a sector without an action, so an unassigned
            // sector and an index the profile lacks both end here. For example, index 9 in a
            // profile with rows 0..7 is only logged.
            if (!sectors.TryGetValue(sectorIndex, out var row) || string.IsNullOrWhiteSpace(row.ActionType))
            {
                _logger.Information("Sector has no action. ProfileId={ProfileId}, SectorIndex={SectorIndex}", profileId, sectorIndex);
                return;
            }

            var payload = ActionPayloadNormalizer.Normalize(row.ActionType, row.ActionParams);
            _logger.Information(
                "Executing sector action. ProfileId={ProfileId}, SectorIndex={SectorIndex}, ActionType={ActionType}, Label={Label}",
                profileId,
                sectorIndex,
                payload.ActionType,
                row.ActionLabel);
            // Each executor is called inside the try, so one that throws before returning its task
            // is caught below, just as a faulted task is.
            await (payload.TypedParams switch
            {
                ShortcutActionParams shortcut => _shortcutExecutor.ExecuteAsync(shortcut),
                UrlActionParams url => _urlExecutor.ExecuteAsync(url),
                AppLaunchActionParams appLaunch => _appLaunchExecutor.ExecuteAsync(appLaunch),
                MediaActionParams media => _mediaExecutor.ExecuteAsync(media),
                MacroActionParams macro => _macroExecutor.ExecuteAsync(macro),
                _ => Task.CompletedTask
            });
        }
        catch (Exception ex)
        {
            // The agent fires this without observing it, so failures end here.
            _logger.Error(ex, "Sector action failed. ProfileId={ProfileId}, SectorIndex={SectorIndex}", profileId, sectorIndex);
        }
    }

    private IReadOnlyDictionary<int, SectorActionRow> LoadProfile(int profileId)
    {
        // Mode=ReadWrite opens an existing file but does not create one, so a missing database
        // throws here and the caller logs it. Pooling=False releases the file when the connection
        // is disposed.
        using var connection = new SqliteConnection($"Data Source={_databasePath};Pooling=False;Mode=ReadWrite");
        connection.Open();
        // ToDictionary throws on two rows with the same sector_index, and that profile is then
        // left uncached.
        return connection.Query<SectorActionRow>(
                """
                SELECT
                    s.sector_index AS SectorIndex,
                    a.action_type AS ActionType,
                    a.action_label AS ActionLabel,
                    a.action_params AS ActionParams
                FROM sectors s
                LEFT JOIN actions a ON a.action_id = s.action_id
                WHERE s.profile_id = @profileId
                """,
                new { profileId })
            .ToDictionary(row => row.SectorIndex);
    }

    private sealed class SectorActionRow
    {
        public int SectorIndex { get; init; }
        public string? ActionType { get; init; }
        public string? ActionLabel { get; init; }
        public string? ActionParams { get; init; }
    }
}
