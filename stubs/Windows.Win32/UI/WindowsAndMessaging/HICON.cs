// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.UI.WindowsAndMessaging;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct HICON : IEquatable<HICON>
{
    internal readonly unsafe void* Value;

    internal unsafe HICON(void* value) => this.Value = value;

    internal unsafe HICON(nint value) : this((void*)value)
    {
    }

    internal static HICON Null => default;

    internal unsafe bool IsNull => this == default;

    public static unsafe implicit operator void*(HICON value) => value.Value;

    public static unsafe explicit operator HICON(void* value) => new HICON(value);

    public static unsafe bool operator ==(HICON left, HICON right) => (nint)left.Value == (nint)right.Value;

    public static bool operator !=(HICON left, HICON right) => !(left == right);

    public unsafe bool Equals(HICON other) => (nint)this.Value == (nint)other.Value;

    public override bool Equals(object obj) => obj is HICON other && this.Equals(other);

    public override unsafe int GetHashCode() => (int)this.Value;

    public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";

    public static unsafe implicit operator nint(HICON value) => new IntPtr(value.Value);

    public static unsafe explicit operator HICON(nint value) => new HICON(value.ToPointer());

    public static unsafe explicit operator HICON(nuint value) => new HICON(value.ToPointer());
}
