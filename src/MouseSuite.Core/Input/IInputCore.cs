using MouseSuite.Core.Settings;

namespace MouseSuite.Core.Input;

/// <summary>
/// The trigger gesture: a trigger held past the hold threshold opens the menu, moves track the
/// cursor while it is open, and the release (or a left click in LeftClickToExecute mode) picks.
/// Events are raised on the input thread or a timer thread.
/// </summary>
public interface IInputCore
{
    /// <summary>The trigger was held past the threshold; the menu should show at the cursor.</summary>
    event EventHandler<TriggerFiredEventArgs>? TriggerFired;

    /// <summary>The trigger of a fired gesture was released.</summary>
    event EventHandler<InputCursorEventArgs>? TriggerReleased;

    /// <summary>A left click while the menu is open, in LeftClickToExecute mode.</summary>
    event EventHandler<InputCursorEventArgs>? PrimaryExecuteRequested;

    /// <summary>The cursor moved while the menu is open.</summary>
    event EventHandler<InputCursorEventArgs>? CursorMoved;

    /// <summary>Starts listening to Windows input on a thread of its own.</summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>Stops listening and ends that thread.</summary>
    Task StopAsync();

    void UpdateTriggerButton(TriggerButton triggerButton);

    /// <summary>Sets <c>ReleaseToExecute</c> or <c>LeftClickToExecute</c>.</summary>
    void UpdateTriggerMode(string triggerMode);

    /// <summary>Ends the open gesture, so that the later release raises nothing.</summary>
    void DismissActiveTriggerGesture();
}
