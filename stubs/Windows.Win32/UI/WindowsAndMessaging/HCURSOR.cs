// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.UI.WindowsAndMessaging;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct HCURSOR : IEquatable<HCURSOR>
{
    internal readonly unsafe void* Value;

    internal unsafe HCURSOR(void* value) => this.Value = value;

    internal unsafe HCURSOR(nint value) : this((void*)value)
    {
    }

    internal static HCURSOR Null => default;

    internal unsafe bool IsNull => this == default;

    public static unsafe implicit operator void*(HCURSOR value) => value.Value;

    public static unsafe explicit operator HCURSOR(void* value) => new HCURSOR(value);

    public static unsafe bool operator ==(HCURSOR left, HCURSOR right) => (nint)left.Value == (nint)right.Value;

    public static bool operator !=(HCURSOR left, HCURSOR right) => !(left == right);

    public unsafe bool Equals(HCURSOR other) => (nint)this.Value == (nint)other.Value;

    public override bool Equals(object obj) => obj is HCURSOR other && this.Equals(other);

    public override unsafe int GetHashCode() => (int)this.Value;

    public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";

    public static unsafe implicit operator nint(HCURSOR value) => new IntPtr(value.Value);

    public static unsafe explicit operator HCURSOR(nint value) => new HCURSOR(value.ToPointer());

    public static unsafe explicit operator HCURSOR(nuint value) => new HCURSOR(value.ToPointer());
}
