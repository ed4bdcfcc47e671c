// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct HGDIOBJ : IEquatable<HGDIOBJ>
{
    internal readonly unsafe void* Value;

    internal unsafe HGDIOBJ(void* value) => this.Value = value;

    internal unsafe HGDIOBJ(nint value) : this((void*)value)
    {
    }

    internal static HGDIOBJ Null => default;

    internal unsafe bool IsNull => this == default;

    public static unsafe implicit operator void*(HGDIOBJ value) => value.Value;

    public static unsafe explicit operator HGDIOBJ(void* value) => new HGDIOBJ(value);

    public static unsafe bool operator ==(HGDIOBJ left, HGDIOBJ right) => (nint)left.Value == (nint)right.Value;

    public static bool operator !=(HGDIOBJ left, HGDIOBJ right) => !(left == right);

    public unsafe bool Equals(HGDIOBJ other) => (nint)this.Value == (nint)other.Value;

    public override bool Equals(object obj) => obj is HGDIOBJ other && this.Equals(other);

    public override unsafe int GetHashCode() => (int)this.Value;

    public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";

    public static unsafe implicit operator nint(HGDIOBJ value) => new IntPtr(value.Value);

    public static unsafe explicit operator HGDIOBJ(nint value) => new HGDIOBJ(value.ToPointer());

    public static unsafe explicit operator HGDIOBJ(nuint value) => new HGDIOBJ(value.ToPointer());
}
