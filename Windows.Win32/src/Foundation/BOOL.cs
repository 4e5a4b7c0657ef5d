/*
 * Wraps the Win32 32-bit BOOL for interop, converting implicitly to and from bool and explicitly
 * from int, while equality compares the raw integer.
 */
namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>
/// The Win32 BOOL: a 32-bit integer where any non-zero value is true.
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal readonly partial struct BOOL : global::System.IEquatable<global::Windows.Win32.Foundation.BOOL>
{
	internal readonly int Value;

	internal BOOL(int value) => this.Value = value;

	/// <summary>
	/// true is stored as 1 and false as 0.
	/// </summary>
	internal BOOL(bool value) => this.Value = value ? 1 : 0;

	/// <summary>
	/// Any non-zero value reads as true, so BOOL(-1) and BOOL(2) both convert to true.
	/// </summary>
	public static implicit operator bool(global::Windows.Win32.Foundation.BOOL value) => value.Value != 0;

	public static implicit operator global::Windows.Win32.Foundation.BOOL(bool value) => new global::Windows.Win32.Foundation.BOOL(value);

	public static explicit operator global::Windows.Win32.Foundation.BOOL(int value) => new global::Windows.Win32.Foundation.BOOL(value);

	/// <summary>
	/// Compares the stored ints, not their truth: BOOL(1) == BOOL(2) is false though both convert
	/// to true.
	/// </summary>
	public static bool operator ==(global::Windows.Win32.Foundation.BOOL left, global::Windows.Win32.Foundation.BOOL right) => left.Value == right.Value;

	public static bool operator !=(global::Windows.Win32.Foundation.BOOL left, global::Windows.Win32.Foundation.BOOL right) => !(left == right);

	public bool Equals(global::Windows.Win32.Foundation.BOOL other) => this.Value == other.Value;

	public override bool Equals(object? obj) => obj is global::Windows.Win32.Foundation.BOOL other && this.Equals(other);

	public override int GetHashCode() => this.Value.GetHashCode();
}
