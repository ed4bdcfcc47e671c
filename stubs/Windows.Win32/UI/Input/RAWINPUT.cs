// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.Input;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct RAWINPUT
{
    internal RAWINPUTHEADER header;

    internal _data_e__Union data;

    [StructLayout(LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal partial struct _data_e__Union
    {
        [FieldOffset(0)]
        internal RAWMOUSE mouse;

        [FieldOffset(0)]
        internal RAWKEYBOARD keyboard;

        [FieldOffset(0)]
        internal RAWHID hid;
    }
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct RAWINPUTHEADER
{
    internal uint dwType;

    internal uint dwSize;

    internal HANDLE hDevice;

    internal WPARAM wParam;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct RAWMOUSE
{
    internal ushort usFlags;

    internal uint ulButtons;

    internal uint ulRawButtons;

    internal int lLastX;

    internal int lLastY;

    internal uint ulExtraInformation;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct RAWKEYBOARD
{
    internal ushort MakeCode;

    internal ushort Flags;

    internal ushort Reserved;

    internal ushort VKey;

    internal uint Message;

    internal uint ExtraInformation;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct RAWHID
{
    internal uint dwSizeHid;

    internal uint dwCount;

    internal VariableLengthInlineArray<byte> bRawData;
}
