using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct HBRUSH : IEquatable<HBRUSH>
{
    internal readonly unsafe void* Value;

    internal unsafe HBRUSH(void* value) => this.Value = value;

    internal unsafe HBRUSH(nint value) : this((void*)value)
    {
    }

    internal static HBRUSH Null => default;

    internal unsafe bool IsNull => this == default;

    public static unsafe implicit operator void*(HBRUSH value) => value.Value;

    public static unsafe explicit operator HBRUSH(void* value) => new HBRUSH(value);

    public static unsafe bool operator ==(HBRUSH left, HBRUSH right) => (nint)left.Value == (nint)right.Value;

    public static bool operator !=(HBRUSH left, HBRUSH right) => !(left == right);

    public unsafe bool Equals(HBRUSH other) => (nint)this.Value == (nint)other.Value;

    public override bool Equals(object obj) => obj is HBRUSH other && this.Equals(other);

    public override unsafe int GetHashCode() => (int)this.Value;

    public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";

    public static unsafe implicit operator nint(HBRUSH value) => new IntPtr(value.Value);

    public static unsafe explicit operator HBRUSH(nint value) => new HBRUSH(value.ToPointer());

    public static unsafe explicit operator HBRUSH(nuint value) => new HBRUSH(value.ToPointer());

    public static unsafe implicit operator HGDIOBJ(HBRUSH value) => new HGDIOBJ(value.Value);
}
