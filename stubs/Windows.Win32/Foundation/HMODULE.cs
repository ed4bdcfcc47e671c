// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct HMODULE : IEquatable<HMODULE>
{
    internal readonly unsafe void* Value;

    internal unsafe HMODULE(void* value) => this.Value = value;

    internal unsafe HMODULE(nint value) : this((void*)value)
    {
    }

    internal static HMODULE Null => default;

    internal unsafe bool IsNull => this == default;

    public static unsafe implicit operator void*(HMODULE value) => value.Value;

    public static unsafe explicit operator HMODULE(void* value) => new HMODULE(value);

    public static unsafe bool operator ==(HMODULE left, HMODULE right) => (nint)left.Value == (nint)right.Value;

    public static bool operator !=(HMODULE left, HMODULE right) => !(left == right);

    public unsafe bool Equals(HMODULE other) => (nint)this.Value == (nint)other.Value;

    public override bool Equals(object obj) => obj is HMODULE other && this.Equals(other);

    public override unsafe int GetHashCode() => (int)this.Value;

    public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";

    public static unsafe implicit operator nint(HMODULE value) => new IntPtr(value.Value);

    public static unsafe explicit operator HMODULE(nint value) => new HMODULE(value.ToPointer());

    public static unsafe explicit operator HMODULE(nuint value) => new HMODULE(value.ToPointer());
}
