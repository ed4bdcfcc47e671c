// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct HINSTANCE : IEquatable<HINSTANCE>
{
    internal readonly unsafe void* Value;

    internal unsafe HINSTANCE(void* value) => this.Value = value;

    internal unsafe HINSTANCE(nint value) : this((void*)value)
    {
    }

    internal static HINSTANCE Null => default;

    internal unsafe bool IsNull => this == default;

    public static unsafe implicit operator void*(HINSTANCE value) => value.Value;

    public static unsafe explicit operator HINSTANCE(void* value) => new HINSTANCE(value);

    public static unsafe bool operator ==(HINSTANCE left, HINSTANCE right) => (nint)left.Value == (nint)right.Value;

    public static bool operator !=(HINSTANCE left, HINSTANCE right) => !(left == right);

    public unsafe bool Equals(HINSTANCE other) => (nint)this.Value == (nint)other.Value;

    public override bool Equals(object obj) => obj is HINSTANCE other && this.Equals(other);

    public override unsafe int GetHashCode() => (int)this.Value;

    public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";

    public static unsafe implicit operator nint(HINSTANCE value) => new IntPtr(value.Value);

    public static unsafe explicit operator HINSTANCE(nint value) => new HINSTANCE(value.ToPointer());

    public static unsafe explicit operator HINSTANCE(nuint value) => new HINSTANCE(value.ToPointer());
}
