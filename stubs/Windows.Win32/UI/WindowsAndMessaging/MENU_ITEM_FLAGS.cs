// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;

namespace Windows.Win32.UI.WindowsAndMessaging;

[Flags]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal enum MENU_ITEM_FLAGS : uint
{
    MF_STRING = 0x00000000U,
    MF_CHECKED = 0x00000008U,
    MF_SEPARATOR = 0x00000800U,
}
