// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct HANDLE : IEquatable<HANDLE>
{
    internal readonly unsafe void* Value;

    internal unsafe HANDLE(void* value) => this.Value = value;

    internal unsafe HANDLE(nint value) : this((void*)value)
    {
    }

    internal static HANDLE Null => default;

    internal unsafe bool IsNull => this == default;

    public static unsafe implicit operator void*(HANDLE value) => value.Value;

    public static unsafe explicit operator HANDLE(void* value) => new HANDLE(value);

    public static unsafe bool operator ==(HANDLE left, HANDLE right) => (nint)left.Value == (nint)right.Value;

    public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

    public unsafe bool Equals(HANDLE other) => (nint)this.Value == (nint)other.Value;

    public override bool Equals(object obj) => obj is HANDLE other && this.Equals(other);

    public override unsafe int GetHashCode() => (int)this.Value;

    public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";

    public static unsafe implicit operator nint(HANDLE value) => new IntPtr(value.Value);

    public static unsafe explicit operator HANDLE(nint value) => new HANDLE(value.ToPointer());

    public static unsafe explicit operator HANDLE(nuint value) => new HANDLE(value.ToPointer());
}
