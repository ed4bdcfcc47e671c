// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal readonly struct BOOL : IEquatable<BOOL>
{
    private readonly int value;

    internal BOOL(bool value) => this.value = value ? 1 : 0;

    internal BOOL(int value) => this.value = value;

    internal int Value => this.value;

    public static implicit operator bool(BOOL value) => value.Value != 0;

    public static implicit operator BOOL(bool value) => new BOOL(value);

    public static explicit operator BOOL(int value) => new BOOL(value);

    public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

    public static bool operator !=(BOOL left, BOOL right) => !(left == right);

    public bool Equals(BOOL other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is BOOL other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
