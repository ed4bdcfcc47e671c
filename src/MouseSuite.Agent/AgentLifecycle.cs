/*
 * Starts and stops the agent's background services in a fixed order, all sharing one cancellation
 * source. StartAsync awaits settings, the device whitelist, trigger settings, the input core and
 * the auto-profile watcher one after another, passing each the shared token. StopAsync cancels
 * that token and then waits up to three seconds for the input core, trigger settings and a
 * settings flush, which run together; if that time runs out, the process is terminated.
 */
using MouseSuite.Core.AutoProfile;
using MouseSuite.Core.Input;
using MouseSuite.Core.Settings;

namespace MouseSuite.Agent;

internal sealed class AgentLifecycle : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly ISettingsRepository _settings;
    private readonly DeviceWhitelist _whitelist;
    private readonly IInputCore _inputCore;
    private readonly TriggerSettingsCoordinator _triggerSettings;
    private readonly IAutoProfileWatcher _autoProfileWatcher;
    private readonly Serilog.ILogger _logger;
    private bool _disposed;

    public AgentLifecycle(
        ISettingsRepository settings,
        DeviceWhitelist whitelist,
        IInputCore inputCore,
        TriggerSettingsCoordinator triggerSettings,
        IAutoProfileWatcher autoProfileWatcher,
        Serilog.ILogger logger)
    {
        _settings = settings;
        _whitelist = whitelist;
        _inputCore = inputCore;
        _triggerSettings = triggerSettings;
        _autoProfileWatcher = autoProfileWatcher;
        _logger = logger.ForContext<AgentLifecycle>();
    }

    public async Task StartAsync()
    {
        _logger.Information("AgentLifecycle starting.");

        // Each step finishes before the next one starts, so an exception here propagates out of
        // StartAsync and the later services are never started.
        await _settings.InitializeAsync(_cts.Token);
        await _whitelist.LoadAsync(_cts.Token);
        await _triggerSettings.StartAsync(_cts.Token);
        await _inputCore.StartAsync(_cts.Token);
        await _autoProfileWatcher.StartAsync(_cts.Token);

        _logger.Information("AgentLifecycle started.");
    }

    public async Task StopAsync()
    {
        _logger.Information("AgentLifecycle stopping.");

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));

        try
        {
            // Cancelling first signals any work still running on the start token; the auto-profile
            // watcher gets no stop call of its own and is reached only through this token.
            _cts.Cancel();

            // The three stop tasks run concurrently, and WaitAsync enforces the three-second limit
            // even if a stop task ignores cancellation.
            await Task.WhenAll(
                _inputCore.StopAsync(),
                _triggerSettings.StopAsync(),
                _settings.FlushAsync(timeout.Token)).WaitAsync(timeout.Token);

            _logger.Information("AgentLifecycle stopped.");
        }
        catch (OperationCanceledException)
        {
            _logger.Error("AgentLifecycle stop timed out. Failing fast.");
            Environment.FailFast("MouseSuite AgentLifecycle stop timed out.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "AgentLifecycle stop failed.");
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _cts.Dispose();
    }
}
