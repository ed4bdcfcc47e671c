using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MouseSuite.Core.Actions;

/// <summary>
/// Types key strokes with Win32 <c>SendInput</c>, the one input path of the keyboard and media
/// executors.
/// </summary>
internal static class KeyboardInput
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;

    /// <summary>Keys that Windows expects with the extended-key flag.</summary>
    private static readonly HashSet<ushort> ExtendedKeys =
    [
        0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2C, 0x2D, 0x2E, 0x5B,
        0xAD, 0xB0, 0xB1, 0xB3,
    ];

    public static void Send(IReadOnlyList<KeyStroke> strokes)
    {
        var inputs = strokes
            .Select(stroke => new INPUT
            {
                type = InputKeyboard,
                ki = new KEYBDINPUT
                {
                    wVk = stroke.VirtualKey,
                    dwFlags = (stroke.KeyUp ? KeyEventKeyUp : 0) | (ExtendedKeys.Contains(stroke.VirtualKey) ? KeyEventExtendedKey : 0)
                }
            })
            .ToArray();

        // SendInput returns how many inputs it inserted; fewer means input was blocked, for
        // example by a window of higher integrity.
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        if (sent != inputs.Length)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"SendInput inserted {sent} of {inputs.Length} inputs.");
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint cInputs, INPUT[] pInputs, int cbSize);

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public KEYBDINPUT ki;
        // KEYBDINPUT is smaller than MOUSEINPUT, the largest member of the native union; this pads
        // the struct to the native size.
        private readonly long _padding;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }
}
