/*
 * Wraps a COM result code as a 32-bit int, converting implicitly to int and explicitly from it,
 * comparing by value, and telling success from failure by sign.
 */
namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>
/// A COM result code: negative values are failures.
/// </summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/com/structure-of-com-error-codes">HRESULT</see>.</remarks>
[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal readonly partial struct HRESULT : global::System.IEquatable<global::Windows.Win32.Foundation.HRESULT>
{
	internal readonly int Value;

	internal HRESULT(int value) => this.Value = value;

	public static implicit operator int(global::Windows.Win32.Foundation.HRESULT value) => value.Value;

	public static explicit operator global::Windows.Win32.Foundation.HRESULT(int value) => new global::Windows.Win32.Foundation.HRESULT(value);

	public static bool operator ==(global::Windows.Win32.Foundation.HRESULT left, global::Windows.Win32.Foundation.HRESULT right) => left.Value == right.Value;

	public static bool operator !=(global::Windows.Win32.Foundation.HRESULT left, global::Windows.Win32.Foundation.HRESULT right) => !(left == right);

	public bool Equals(global::Windows.Win32.Foundation.HRESULT other) => this.Value == other.Value;

	public override bool Equals(object? obj) => obj is global::Windows.Win32.Foundation.HRESULT other && this.Equals(other);

	public override int GetHashCode() => this.Value.GetHashCode();

	/// <summary>
	/// Prints the bits as eight upper-case hex digits with invariant culture, so -1 prints as
	/// 0xFFFFFFFF.
	/// </summary>
	public override string ToString() => string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "0x{0:X8}", this.Value);

	/// <summary>
	/// Zero and every positive value count as success, so a code of 1 also succeeds.
	/// </summary>
	internal bool Succeeded => this.Value >= 0;

	/// <summary>
	/// Negative means failure: the top bit of the code is set.
	/// </summary>
	internal bool Failed => this.Value < 0;
}
