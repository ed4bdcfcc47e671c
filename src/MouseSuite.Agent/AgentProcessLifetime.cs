/*
 * Closes the agent's UI windows and exits the XAML application, with the request allowed to come
 * from any thread. The UI side registers its dispatcher queue and windows, and
 * RequestShutdownAsync takes a snapshot of them under the lock. It then posts the closing work to
 * that dispatcher and waits up to three seconds for the work to report back. Only the first
 * shutdown request does anything, and every later call returns at once.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Serilog;
using MouseSuite.UI;

namespace MouseSuite.Agent;

internal sealed class AgentProcessLifetime
{
    private readonly ILogger _logger;
    /// <summary>
    /// Guards the registered UI references and the shutdown flag, so that registration and shutdown
    /// requests made on different threads see consistent values.
    /// </summary>
    private readonly object _sync = new();

    private DispatcherQueue? _uiDispatcherQueue;
    private Window? _keepAliveWindow;
    private RadialMenuWindow? _radialMenuWindow;
    private bool _shutdownRequested;

    public AgentProcessLifetime(ILogger logger)
    {
        _logger = logger.ForContext<AgentProcessLifetime>();
    }

    public void RegisterUiLifetime(
        DispatcherQueue uiDispatcherQueue,
        Window keepAliveWindow,
        RadialMenuWindow radialMenuWindow)
    {
        lock (_sync)
        {
            _uiDispatcherQueue = uiDispatcherQueue;
            _keepAliveWindow = keepAliveWindow;
            _radialMenuWindow = radialMenuWindow;
        }

        _logger.Information("UI lifetime registered for coordinated shutdown.");
    }

    public async Task RequestShutdownAsync()
    {
        lock (_sync)
        {
            if (_shutdownRequested)
                return;

            // The flag is set even when no UI has been registered yet, so a request made before
            // RegisterUiLifetime is never carried out by a later call.
            _shutdownRequested = true;
        }

        DispatcherQueue? dispatcherQueue;
        Window? keepAliveWindow;
        RadialMenuWindow? radialMenuWindow;

        lock (_sync)
        {
            dispatcherQueue = _uiDispatcherQueue;
            keepAliveWindow = _keepAliveWindow;
            radialMenuWindow = _radialMenuWindow;
        }

        if (dispatcherQueue is null)
        {
            _logger.Warning("UI lifetime was not registered before shutdown was requested.");
            return;
        }

        // RunContinuationsAsynchronously stops the awaiting code from running inline on the UI
        // thread when SetResult is called inside the dispatched callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var enqueued = dispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                // The radial menu is hidden and closed before the keep-alive window is closed, and
                // Exit runs last; an exception at any step skips the steps after it.
                radialMenuWindow?.Hide();
                radialMenuWindow?.Close();
                keepAliveWindow?.Close();
                Application.Current?.Exit();
                completion.SetResult();
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });

        // When the queue refuses the work, nothing is closed, yet the shutdown flag stays set.
        if (!enqueued)
        {
            _logger.Warning("Failed to enqueue UI shutdown on the XAML dispatcher.");
            return;
        }

        try
        {
            // A timeout raises TimeoutException, which is caught and logged below; the dispatched
            // work may still finish later.
            await completion.Task.WaitAsync(TimeSpan.FromSeconds(3));
            _logger.Information("UI shutdown completed.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "UI shutdown failed or timed out.");
        }
    }
}
