// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.UI.Input;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct HRAWINPUT : IEquatable<HRAWINPUT>
{
    internal readonly unsafe void* Value;

    internal unsafe HRAWINPUT(void* value) => this.Value = value;

    internal unsafe HRAWINPUT(nint value) : this((void*)value)
    {
    }

    internal static HRAWINPUT Null => default;

    internal unsafe bool IsNull => this == default;

    public static unsafe implicit operator void*(HRAWINPUT value) => value.Value;

    public static unsafe explicit operator HRAWINPUT(void* value) => new HRAWINPUT(value);

    public static unsafe bool operator ==(HRAWINPUT left, HRAWINPUT right) => (nint)left.Value == (nint)right.Value;

    public static bool operator !=(HRAWINPUT left, HRAWINPUT right) => !(left == right);

    public unsafe bool Equals(HRAWINPUT other) => (nint)this.Value == (nint)other.Value;

    public override bool Equals(object obj) => obj is HRAWINPUT other && this.Equals(other);

    public override unsafe int GetHashCode() => (int)this.Value;

    public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";

    public static unsafe implicit operator nint(HRAWINPUT value) => new IntPtr(value.Value);

    public static unsafe explicit operator HRAWINPUT(nint value) => new HRAWINPUT(value.ToPointer());

    public static unsafe explicit operator HRAWINPUT(nuint value) => new HRAWINPUT(value.ToPointer());
}
