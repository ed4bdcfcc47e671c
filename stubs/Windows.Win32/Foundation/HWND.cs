// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct HWND : IEquatable<HWND>
{
    internal readonly unsafe void* Value;

    internal unsafe HWND(void* value) => this.Value = value;

    internal unsafe HWND(nint value) : this((void*)value)
    {
    }

    internal static HWND Null => default;

    internal unsafe bool IsNull => this == default;

    public static unsafe implicit operator void*(HWND value) => value.Value;

    public static unsafe explicit operator HWND(void* value) => new HWND(value);

    public static unsafe bool operator ==(HWND left, HWND right) => (nint)left.Value == (nint)right.Value;

    public static bool operator !=(HWND left, HWND right) => !(left == right);

    public unsafe bool Equals(HWND other) => (nint)this.Value == (nint)other.Value;

    public override bool Equals(object obj) => obj is HWND other && this.Equals(other);

    public override unsafe int GetHashCode() => (int)this.Value;

    public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";

    public static unsafe implicit operator nint(HWND value) => new IntPtr(value.Value);

    public static unsafe explicit operator HWND(nint value) => new HWND(value.ToPointer());

    public static unsafe explicit operator HWND(nuint value) => new HWND(value.ToPointer());
}
