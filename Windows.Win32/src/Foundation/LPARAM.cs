/*
 * Carries a pointer-sized message parameter, such as the value EnumWindows hands to its callback,
 * converting implicitly to and from nint and comparing by value.
 */
namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>A message parameter.</summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal readonly partial struct LPARAM : global::System.IEquatable<global::Windows.Win32.Foundation.LPARAM>
{
	/// <summary>
	/// An nint, so it is 32 bits wide in a 32-bit process and 64 bits in a 64-bit one.
	/// </summary>
	internal readonly nint Value;

	internal LPARAM(nint value) => this.Value = value;

	public static implicit operator nint(global::Windows.Win32.Foundation.LPARAM value) => value.Value;

	public static implicit operator global::Windows.Win32.Foundation.LPARAM(nint value) => new global::Windows.Win32.Foundation.LPARAM(value);

	public bool Equals(global::Windows.Win32.Foundation.LPARAM other) => this.Value == other.Value;

	public override bool Equals(object? obj) => obj is global::Windows.Win32.Foundation.LPARAM other && this.Equals(other);

	public override int GetHashCode() => this.Value.GetHashCode();
}
