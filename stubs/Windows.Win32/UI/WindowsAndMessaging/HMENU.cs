// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.UI.WindowsAndMessaging;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct HMENU : IEquatable<HMENU>
{
    internal readonly unsafe void* Value;

    internal unsafe HMENU(void* value) => this.Value = value;

    internal unsafe HMENU(nint value) : this((void*)value)
    {
    }

    internal static HMENU Null => default;

    internal unsafe bool IsNull => this == default;

    public static unsafe implicit operator void*(HMENU value) => value.Value;

    public static unsafe explicit operator HMENU(void* value) => new HMENU(value);

    public static unsafe bool operator ==(HMENU left, HMENU right) => (nint)left.Value == (nint)right.Value;

    public static bool operator !=(HMENU left, HMENU right) => !(left == right);

    public unsafe bool Equals(HMENU other) => (nint)this.Value == (nint)other.Value;

    public override bool Equals(object obj) => obj is HMENU other && this.Equals(other);

    public override unsafe int GetHashCode() => (int)this.Value;

    public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";

    public static unsafe implicit operator nint(HMENU value) => new IntPtr(value.Value);

    public static unsafe explicit operator HMENU(nint value) => new HMENU(value.ToPointer());

    public static unsafe explicit operator HMENU(nuint value) => new HMENU(value.ToPointer());
}
