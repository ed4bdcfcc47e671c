using System.Drawing;
using MouseSuite.Core.Settings;

namespace MouseSuite.Core.Input;

/// <summary>Carries the cursor position, in screen pixels, of an input event.</summary>
public class InputCursorEventArgs : EventArgs
{
    public required Point CursorPosition { get; init; }
}

/// <summary>Carries a fired trigger: which one, and the <see cref="System.Diagnostics.Stopwatch"/> timestamp of its press.</summary>
public sealed class TriggerFiredEventArgs : InputCursorEventArgs
{
    public required long TriggerDownTimestamp { get; init; }

    public required TriggerButton TriggerButton { get; init; }
}
