/*
 * Runs the low-level keyboard and mouse hooks on a background thread that pumps messages. Each
 * relevant message goes to InputCore, and when the core's rules say to keep it, the hook returns 1
 * so it is not passed on. StartAsync creates the thread, and its task completes once both hooks
 * are set or faults if either fails. StopAsync posts WM_QUIT to that thread, so the loop ends and
 * the hooks are removed on the thread that set them. Keyboard messages are looked at only while
 * the trigger is the AI key, while mouse moves and left button messages are always forwarded.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using MouseSuite.Core.Actions;
using MouseSuite.Core.Settings;
using Serilog;

namespace MouseSuite.Core.Input;

/// <summary>
/// The one place Windows input comes in: low-level keyboard and mouse hooks on a thread of their
/// own with a message loop. It turns hook messages into calls on <see cref="InputCore"/>'s rules,
/// and keeps from other programs what the rules say to keep (the AI key, and a left click that
/// picks a petal). Low-level hooks do not name the device an input came from.
/// </summary>
internal sealed class LowLevelInputHooks
{
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const uint WmQuit = 0x0012;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    /// <summary>
    /// The keyboard hook treats F23 arriving while Shift and a Win key are held as the AI key.
    /// </summary>
    private const uint VkF23 = 0x86;
    private const int VkShift = 0x10;
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;
    private const int VkLShift = 0xA0;
    private const int VkRShift = 0xA1;
    /// <summary>
    /// Checked on each key release once F23 is up: the press ends only when none of these, other
    /// than the key being released, is still down.
    /// </summary>
    private static readonly int[] TriggerModifierKeys = [VkLShift, VkRShift, VkLWin, VkRWin];

    /// <summary>
    /// An unassigned key typed when the AI key is kept, so that releasing the Win key Windows sent
    /// with it does not open the Start menu.
    /// </summary>
    private const ushort MaskKey = 0xE8;

    private readonly InputCore _core;
    private readonly ILogger _logger;
    /// <summary>
    /// Set by StartAsync; while it is null, StopAsync does nothing.
    /// </summary>
    private Thread? _thread;
    /// <summary>
    /// Written on the hook thread in Run and read by StopAsync to post WM_QUIT there.
    /// </summary>
    private uint _threadId;
    /// <summary>
    /// Kept in fields so the delegates stay alive while Windows holds the function pointers made
    /// from them.
    /// </summary>
    private HookProc? _keyboardProc;
    private HookProc? _mouseProc;
    /// <summary>
    /// Zero when not installed; Unhook resets them to zero, so calling it twice does nothing the
    /// second time.
    /// </summary>
    private nint _keyboardHook;
    private nint _mouseHook;
    /// <summary>
    /// _aiKeyDown holds from the accepted AI key press until F23 is released; _aiKeyReleasePending
    /// then holds until Shift and Win are up too, when OnTriggerUp is called.
    /// </summary>
    private bool _aiKeyDown;
    private bool _aiKeyReleasePending;

    public LowLevelInputHooks(InputCore core, ILogger logger)
    {
        _core = core;
        _logger = logger.ForContext<LowLevelInputHooks>();
    }

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    /// <summary>Completes once both hooks are installed on the hook thread.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so awaiting code does not run on the hook thread
        // inside TrySetResult and hold up its message loop.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _thread = new Thread(() => Run(started)) { IsBackground = true, Name = "MouseSuite.InputHookThread" };
        _thread.Start();
        // Cancelling the token ends only this wait; the thread and its hooks keep running.
        return started.Task.WaitAsync(cancellationToken);
    }

    public Task StopAsync()
    {
        var thread = _thread;
        if (thread is null)
        {
            return Task.CompletedTask;
        }

        // WM_QUIT makes GetMessage return 0, which ends the loop in Run, and Run then unhooks.
        PostThreadMessage(_threadId, WmQuit, 0, 0);
        // Waits at most two seconds, and the returned task completes whether or not the thread has
        // ended.
        return Task.Run(() => thread.Join(TimeSpan.FromSeconds(2)));
    }

    private void Run(TaskCompletionSource started)
    {
        try
        {
            _threadId = GetCurrentThreadId();
            // Creates this thread's message queue before anyone can post WM_QUIT to it.
            PeekMessage(out _, 0, 0, 0, 0);
            _keyboardProc = OnKeyboardHook;
            _mouseProc = OnMouseHook;
            // The main module's handle is passed for hooks that cover every thread (thread id 0).
            var module = GetModuleHandle(null);
            _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
            _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);
            // If either hook fails, the catch removes whichever one was set and faults the start
            // task.
            if (_keyboardHook == 0 || _mouseHook == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Installing the low-level input hooks failed.");
            }
        }
        catch (Exception ex)
        {
            Unhook();
            started.TrySetException(ex);
            return;
        }

        _logger.Information("Input hooks installed. ThreadId={ThreadId}", _threadId);
        started.TrySetResult();
        // GetMessage returns 0 on WM_QUIT and -1 on error, and both end the loop; pumping messages
        // here is what lets the hook procedures be called on this thread.
        while (GetMessage(out var message, 0, 0, 0) > 0)
        {
            TranslateMessage(message);
            DispatchMessage(message);
        }

        Unhook();
        _logger.Information("Input hooks removed.");
    }

    private void Unhook()
    {
        if (_keyboardHook != 0)
        {
            UnhookWindowsHookEx(_keyboardHook);
            _keyboardHook = 0;
        }

        if (_mouseHook != 0)
        {
            UnhookWindowsHookEx(_mouseHook);
            _mouseHook = 0;
        }
    }

    private nint OnKeyboardHook(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode is passed on untouched.
        if (nCode >= 0 && _core.CurrentTriggerButton == TriggerButton.AiKey)
        {
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            var message = (int)wParam;
            bool isDown = message is WmKeyDown or WmSysKeyDown;
            bool isUp = message is WmKeyUp or WmSysKeyUp;
            var keep = false;
            if (info.vkCode == VkF23 && (isDown || isUp))
            {
                // An accepted press types MaskKey down and up, marks the trigger as down in the
                // core, and returns 1 so that F23 is not passed on.
                if (isDown && !_aiKeyDown && IsKeyDown(VkShift) && (IsKeyDown(VkLWin) || IsKeyDown(VkRWin)))
                {
                    _aiKeyDown = true;
                    KeyboardInput.Send([new KeyStroke(MaskKey, false), new KeyStroke(MaskKey, true)]);
                    _core.OnTriggerDown(Stopwatch.GetTimestamp(), GetCursorPosition());
                    return 1;
                }

                if (_aiKeyDown)
                {
                    // Repeats while held are kept too; the release is kept, and the press ends
                    // below once Shift and Win are up as well.
                    _aiKeyDown = isDown;
                    // Example: F23 goes up while Win is still held, so the release is kept and
                    // pending. A later Win release finds no other modifier down, and OnTriggerUp
                    // is called then.
                    _aiKeyReleasePending = isUp;
                    keep = true;
                }
            }

            // The press ends once F23, Shift and Win are all up, so that the keys of the action it
            // runs are not combined with them. The key this message releases still reads as down.
            if (_aiKeyReleasePending && isUp && !TriggerModifierKeys.Any(key => key != info.vkCode && IsKeyDown(key)))
            {
                _aiKeyReleasePending = false;
                _core.OnTriggerUp(GetCursorPosition());
            }

            if (keep)
            {
                return 1;
            }
        }

        return CallNextHookEx(0, nCode, wParam, lParam);
    }

    private nint OnMouseHook(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            // The hook structure gives the position in screen coordinates.
            var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            var position = new Point(info.x, info.y);
            var message = (int)wParam;
            switch (message)
            {
                case WmMouseMove:
                    // Moves are always forwarded; the core decides whether to raise CursorMoved.
                    _core.OnCursorMove(position);
                    break;
                case WmLButtonDown:
                    // Returning 1 keeps the press from other programs; OnLeftButtonUp then reports
                    // its release so it is kept too.
                    if (_core.OnLeftButtonDown(position))
                    {
                        return 1;
                    }

                    break;
                case WmLButtonUp:
                    if (_core.OnLeftButtonUp())
                    {
                        return 1;
                    }

                    break;
            }
        }

        return CallNextHookEx(0, nCode, wParam, lParam);
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down at the moment of the call.
    /// </summary>
    private static bool IsKeyDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>
    /// Falls back to Point.Empty when GetCursorPos fails.
    /// </summary>
    private static Point GetCursorPosition() => GetCursorPos(out var point) ? new Point(point.x, point.y) : Point.Empty;

    /// <summary>
    /// These structs mirror the Win32 layouts, so their field order and types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public int x;
        public int y;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
        public uint lPrivate;
    }

    /// <summary>
    /// SetLastError lets Run read the failure reason through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(in MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(in MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);
}
