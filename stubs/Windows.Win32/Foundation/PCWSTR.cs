// Stands in for CsWin32's generated code (Microsoft.Windows.CsWin32 is not served here):
// the Win32 type as CsWin32 would emit it, with only the members this project uses.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

/// <summary>A pointer to a constant, null-terminated string of 16-bit Unicode characters.</summary>
[DebuggerDisplay("{" + nameof(DebuggerDisplay) + "}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
internal unsafe readonly struct PCWSTR : IEquatable<PCWSTR>
{
    internal readonly char* Value;

    internal PCWSTR(char* value) => this.Value = value;

    public static explicit operator char*(PCWSTR value) => value.Value;

    public static implicit operator PCWSTR(char* value) => new PCWSTR(value);

    public bool Equals(PCWSTR other) => this.Value == other.Value;

    public override bool Equals(object obj) => obj is PCWSTR other && this.Equals(other);

    public override int GetHashCode() => unchecked((int)this.Value);

    public override string ToString() => this.Value is null ? null : new string(this.Value);

    private string DebuggerDisplay => this.ToString();
}
