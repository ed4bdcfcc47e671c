// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct NOTIFYICONDATAW
{
    internal uint cbSize;

    internal HWND hWnd;

    internal uint uID;

    internal NOTIFY_ICON_DATA_FLAGS uFlags;

    internal uint uCallbackMessage;

    internal HICON hIcon;

    internal __char_128 szTip;

    internal NOTIFY_ICON_STATE dwState;

    internal uint dwStateMask;

    internal __char_256 szInfo;

    internal _Anonymous_e__Union Anonymous;

    internal __char_64 szInfoTitle;

    internal NOTIFY_ICON_INFOTIP_FLAGS dwInfoFlags;

    internal Guid guidItem;

    internal HICON hBalloonIcon;

    [StructLayout(LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal partial struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        internal uint uTimeout;

        [FieldOffset(0)]
        internal uint uVersion;
    }

    [InlineArray(128)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal partial struct __char_128
    {
        internal char _0;

        /// <summary>Copies <paramref name="value"/> in, cut to fit with its terminating null.</summary>
        internal void Set(string value)
        {
            Span<char> span = this;
            span.Clear();
            value.AsSpan(0, Math.Min(value.Length, 128 - 1)).CopyTo(span);
        }
    }

    [InlineArray(256)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal partial struct __char_256
    {
        internal char _0;

        /// <summary>Copies <paramref name="value"/> in, cut to fit with its terminating null.</summary>
        internal void Set(string value)
        {
            Span<char> span = this;
            span.Clear();
            value.AsSpan(0, Math.Min(value.Length, 256 - 1)).CopyTo(span);
        }
    }

    [InlineArray(64)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal partial struct __char_64
    {
        internal char _0;

        /// <summary>Copies <paramref name="value"/> in, cut to fit with its terminating null.</summary>
        internal void Set(string value)
        {
            Span<char> span = this;
            span.Clear();
            value.AsSpan(0, Math.Min(value.Length, 64 - 1)).CopyTo(span);
        }
    }
}
