using System.Diagnostics;
using System.Runtime.InteropServices;
using MouseSuite.Core.Settings;
using Serilog;

namespace MouseSuite.Core.AutoProfile;

/// <summary>
/// Once a second, looks at the program in the foreground; where a setting
/// <c>auto_profile_&lt;process name&gt;</c> (the name in lower case, without <c>.exe</c>) names a
/// profile id for it, that profile becomes the one the agent runs (<c>default_profile_id</c>)
/// while that program is in the foreground; a program without such a setting brings back the
/// profile that was in force before the first automatic switch.
/// </summary>
public sealed class AutoProfileWatcher : IAutoProfileWatcher
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private readonly ISettingsRepository _settingsRepository;
    private readonly ILogger _logger;
    private string? _lastProcessName;
    /// <summary>The <c>default_profile_id</c> in force before the first automatic switch, until it is given back.</summary>
    private string? _profileIdBeforeAutoSwitch;

    public AutoProfileWatcher(ISettingsRepository settingsRepository, ILogger logger)
    {
        _settingsRepository = settingsRepository;
        _logger = logger.ForContext<AutoProfileWatcher>();
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        _ = Task.Run(() => WatchAsync(cancellationToken), CancellationToken.None);
        _logger.Information("Auto-profile watcher started.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the rule for the program now in the foreground; returns the profile id it chose, or
    /// null when no setting names one (the profile from before the automatic switch is then given
    /// back).
    /// </summary>
    internal async Task<int?> ApplyForegroundProcessAsync(string processName, CancellationToken cancellationToken = default)
    {
        var key = $"auto_profile_{processName.ToLowerInvariant()}";
        if (!int.TryParse(_settingsRepository.GetSetting(key, string.Empty), out var profileId))
        {
            if (_profileIdBeforeAutoSwitch is { } previous)
            {
                _profileIdBeforeAutoSwitch = null;
                await _settingsRepository.SaveSettingAsync("default_profile_id", previous, cancellationToken);
                _logger.Information("Auto-profile returned. ProcessName={ProcessName}, ProfileId={ProfileId}", processName, previous);
            }

            return null;
        }

        var value = profileId.ToString();
        var current = _settingsRepository.GetSetting("default_profile_id", "1");
        if (current != value)
        {
            _profileIdBeforeAutoSwitch ??= current;
            await _settingsRepository.SaveSettingAsync("default_profile_id", value, cancellationToken);
            _logger.Information("Auto-profile switched. ProcessName={ProcessName}, ProfileId={ProfileId}", processName, profileId);
        }

        return profileId;
    }

    private async Task WatchAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                try
                {
                    var processName = GetForegroundProcessName();
                    // Only a change of foreground program is acted on, so a profile the user picks
                    // by hand stays until another program comes to the front.
                    if (processName is null || processName == _lastProcessName)
                    {
                        continue;
                    }

                    _lastProcessName = processName;
                    await ApplyForegroundProcessAsync(processName, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.Warning(ex, "Auto-profile check failed.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }

        _logger.Information("Auto-profile watcher stopped.");
    }

    private static string? GetForegroundProcessName()
    {
        var window = GetForegroundWindow();
        if (window == 0 || GetWindowThreadProcessId(window, out var processId) == 0)
        {
            return null;
        }

        using var process = Process.GetProcessById((int)processId);
        return process.ProcessName;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
}
