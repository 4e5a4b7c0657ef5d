/*
 * Wraps one signed byte as the Win32 CHAR type, with an implicit conversion out to sbyte, an
 * explicit one in, value equality and a hexadecimal ToString.
 */
namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>
/// The CHAR type.
/// </summary>
/// <remarks>The documentation for this member is available at <see href="http://msdn.microsoft.com/library/windows/desktop/aa383751.aspx">CHAR</see>.</remarks>
[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal readonly partial struct CHAR : global::System.IEquatable<global::Windows.Win32.Foundation.CHAR>
{
	/// <summary>
	/// Signed, so raw bytes 0x80 to 0xFF are stored as -128 to -1.
	/// </summary>
	internal readonly sbyte Value;

	[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2217:DoNotMarkEnumsWithFlags")]
	internal CHAR(sbyte value)
	{
		this.Value = value;
	}

	public static implicit operator sbyte(global::Windows.Win32.Foundation.CHAR value) => value.Value;

	public static explicit operator global::Windows.Win32.Foundation.CHAR(sbyte value) => new global::Windows.Win32.Foundation.CHAR(value);

	public static bool operator ==(global::Windows.Win32.Foundation.CHAR left, global::Windows.Win32.Foundation.CHAR right) => left.Value == right.Value;

	public static bool operator !=(global::Windows.Win32.Foundation.CHAR left, global::Windows.Win32.Foundation.CHAR right) => !(left == right);

	/// <summary>
	/// Compares the stored byte, so two CHARs are equal exactly when their sbyte values are.
	/// </summary>
	public bool Equals(global::Windows.Win32.Foundation.CHAR other) => this.Value == other.Value;

	public override bool Equals(object? obj) => obj is global::Windows.Win32.Foundation.CHAR other && this.Equals(other);

	public override int GetHashCode() => this.Value.GetHashCode();

	/// <summary>
	/// Prints the value in hex, e.g. 65 gives "0x41"; a negative value prints its two's-complement
	/// bits, so -1 gives "0xff".
	/// </summary>
	public override string ToString() => $"0x{this.Value:x}";
}
