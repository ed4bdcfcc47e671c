// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32;

/// <summary>
/// Represents a Win32 handle that can be closed with <see cref="PInvoke.DestroyMenu(HMENU)"/>.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal class DestroyMenuSafeHandle : SafeHandle
{
    private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(0L);

    internal DestroyMenuSafeHandle() : base(INVALID_HANDLE_VALUE, true)
    {
    }

    internal DestroyMenuSafeHandle(IntPtr preexistingHandle, bool ownsHandle = true) : base(INVALID_HANDLE_VALUE, ownsHandle)
    {
        this.SetHandle(preexistingHandle);
    }

    public override bool IsInvalid => this.handle.ToInt64() == 0L;

    protected override bool ReleaseHandle() => PInvoke.DestroyMenu((HMENU)this.handle);
}
