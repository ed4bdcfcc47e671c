// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal partial struct WNDCLASSEXW
{
    internal uint cbSize;

    internal WNDCLASS_STYLES style;

    internal WNDPROC lpfnWndProc;

    internal int cbClsExtra;

    internal int cbWndExtra;

    internal HINSTANCE hInstance;

    internal HICON hIcon;

    internal HCURSOR hCursor;

    internal HBRUSH hbrBackground;

    internal PCWSTR lpszMenuName;

    internal PCWSTR lpszClassName;

    internal HICON hIconSm;
}
