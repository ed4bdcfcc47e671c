using System.Diagnostics;
using System.Drawing;
using MouseSuite.Core.Settings;
using Serilog;

namespace MouseSuite.Core.Input;

/// <summary>
/// The trigger gesture. Windows input comes in through <see cref="LowLevelInputHooks"/>; the rules
/// live here in methods that take plain inputs, under one lock, and the events are raised after
/// the lock is released.
/// </summary>
public sealed class InputCore : IInputCore, IDisposable
{
    public const string ReleaseToExecuteMode = "ReleaseToExecute";
    public const string LeftClickToExecuteMode = "LeftClickToExecute";

    private readonly DeviceWhitelist _deviceWhitelist;
    private readonly HoldThresholdTimer _holdTimer;
    private readonly ILogger _logger;
    private readonly object _sync = new();
    private readonly Timer _holdElapsedTimer;
    private readonly LowLevelInputHooks _hooks;
    private TriggerButton _triggerButton;
    private string _triggerMode = ReleaseToExecuteMode;
    private bool _triggerDown;
    private long _triggerDownTimestamp;
    private bool _gestureFired;
    private bool _gestureDismissed;
    private bool _menuOpen;
    private bool _suppressLeftButtonUp;
    private Point _lastCursorPosition;

    public InputCore(DeviceWhitelist deviceWhitelist, HoldThresholdTimer holdTimer, TriggerButton triggerButton, ILogger logger)
    {
        _deviceWhitelist = deviceWhitelist;
        _holdTimer = holdTimer;
        _triggerButton = triggerButton;
        _logger = logger.ForContext<InputCore>();
        _holdElapsedTimer = new Timer(_ => OnHoldTimerElapsed());
        _hooks = new LowLevelInputHooks(this, logger);
    }

    /// <inheritdoc />
    public event EventHandler<TriggerFiredEventArgs>? TriggerFired;

    /// <inheritdoc />
    public event EventHandler<InputCursorEventArgs>? TriggerReleased;

    /// <inheritdoc />
    public event EventHandler<InputCursorEventArgs>? PrimaryExecuteRequested;

    /// <inheritdoc />
    public event EventHandler<InputCursorEventArgs>? CursorMoved;

    /// <summary>Gets the trigger the gesture listens for.</summary>
    public TriggerButton CurrentTriggerButton
    {
        get
        {
            lock (_sync)
            {
                return _triggerButton;
            }
        }
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken = default) => _hooks.StartAsync(cancellationToken);

    /// <inheritdoc />
    public Task StopAsync() => _hooks.StopAsync();

    /// <inheritdoc />
    public void UpdateTriggerButton(TriggerButton triggerButton)
    {
        lock (_sync)
        {
            _triggerButton = triggerButton;
        }

        _logger.Information("Trigger button applied. TriggerButton={TriggerButton}", triggerButton);
    }

    /// <inheritdoc />
    public void UpdateTriggerMode(string triggerMode)
    {
        lock (_sync)
        {
            _triggerMode = triggerMode;
        }

        _logger.Information("Trigger mode applied. TriggerMode={TriggerMode}", triggerMode);
    }

    /// <inheritdoc />
    public void DismissActiveTriggerGesture()
    {
        lock (_sync)
        {
            _menuOpen = false;
            _gestureDismissed = _triggerDown;
        }
    }

    public void Dispose()
    {
        _holdElapsedTimer.Dispose();
    }

    /// <summary>
    /// A trigger press at a Stopwatch timestamp. A repeat while it is held is ignored, as is a
    /// press from a device the whitelist does not allow, where the device is known.
    /// </summary>
    internal void OnTriggerDown(long timestamp, Point position, (int VendorId, int ProductId)? device = null)
    {
        lock (_sync)
        {
            if (_triggerDown)
            {
                return;
            }

            if (device is { } source && !_deviceWhitelist.IsAllowed(source.VendorId, source.ProductId))
            {
                _logger.Information("Trigger press ignored: device not allowed. VendorId={VendorId:X4}, ProductId={ProductId:X4}", source.VendorId, source.ProductId);
                return;
            }

            _triggerDown = true;
            _triggerDownTimestamp = timestamp;
            _gestureFired = false;
            _gestureDismissed = false;
            _lastCursorPosition = position;
            _holdElapsedTimer.Change(_holdTimer.ThresholdMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Fires the gesture when the press is still held and has been held for the threshold at
    /// <paramref name="nowTimestamp"/>. Returns the milliseconds still to wait, or 0.
    /// </summary>
    internal int OnHoldElapsed(long nowTimestamp)
    {
        TriggerFiredEventArgs fired;
        lock (_sync)
        {
            if (!_triggerDown || _gestureFired || _gestureDismissed)
            {
                return 0;
            }

            if (!_holdTimer.IsHeldLongEnough(_triggerDownTimestamp, nowTimestamp))
            {
                var heldMs = Stopwatch.GetElapsedTime(_triggerDownTimestamp, nowTimestamp).TotalMilliseconds;
                return Math.Max(1, (int)Math.Ceiling(_holdTimer.ThresholdMs - heldMs));
            }

            _gestureFired = true;
            _menuOpen = true;
            fired = new TriggerFiredEventArgs
            {
                TriggerDownTimestamp = _triggerDownTimestamp,
                TriggerButton = _triggerButton,
                CursorPosition = _lastCursorPosition
            };
        }

        TriggerFired?.Invoke(this, fired);
        return 0;
    }

    /// <summary>
    /// The trigger's release. A fired, undismissed gesture raises <see cref="TriggerReleased"/>;
    /// in LeftClickToExecute mode the menu then stays open for the click.
    /// </summary>
    internal void OnTriggerUp(Point position)
    {
        bool raise;
        lock (_sync)
        {
            if (!_triggerDown)
            {
                return;
            }

            _triggerDown = false;
            _holdElapsedTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _lastCursorPosition = position;
            raise = _gestureFired && !_gestureDismissed;
            if (!raise || _triggerMode != LeftClickToExecuteMode)
            {
                _menuOpen = false;
            }
        }

        if (raise)
        {
            TriggerReleased?.Invoke(this, new InputCursorEventArgs { CursorPosition = position });
        }
    }

    internal void OnCursorMove(Point position)
    {
        bool raise;
        lock (_sync)
        {
            _lastCursorPosition = position;
            raise = _menuOpen;
        }

        if (raise)
        {
            CursorMoved?.Invoke(this, new InputCursorEventArgs { CursorPosition = position });
        }
    }

    /// <summary>
    /// A left press. While the menu is open in LeftClickToExecute mode it requests the primary
    /// execute and returns true: the press and its release are kept from other programs.
    /// </summary>
    internal bool OnLeftButtonDown(Point position)
    {
        lock (_sync)
        {
            if (!_menuOpen || _triggerMode != LeftClickToExecuteMode)
            {
                return false;
            }

            _suppressLeftButtonUp = true;
        }

        PrimaryExecuteRequested?.Invoke(this, new InputCursorEventArgs { CursorPosition = position });
        return true;
    }

    /// <summary>Returns true for the release of a left press that was kept from other programs.</summary>
    internal bool OnLeftButtonUp()
    {
        lock (_sync)
        {
            var suppress = _suppressLeftButtonUp;
            _suppressLeftButtonUp = false;
            return suppress;
        }
    }

    private void OnHoldTimerElapsed()
    {
        // A timer may wake a little early; it then waits for the rest of the threshold.
        var remainingMs = OnHoldElapsed(Stopwatch.GetTimestamp());
        if (remainingMs > 0)
        {
            lock (_sync)
            {
                if (_triggerDown)
                {
                    _holdElapsedTimer.Change(remainingMs, Timeout.Infinite);
                }
            }
        }
    }
}
