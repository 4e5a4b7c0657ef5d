/*
 * Holds a raw pointer to a null-terminated UTF-16 string; it neither owns nor frees that memory.
 */
namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>
/// A pointer to a constant, null-terminated string of 16-bit Unicode characters.
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{DebuggerDisplay}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal readonly unsafe partial struct PCWSTR : global::System.IEquatable<global::Windows.Win32.Foundation.PCWSTR>
{
	internal readonly char* Value;

	internal PCWSTR(char* value) => this.Value = value;

	public static implicit operator char*(global::Windows.Win32.Foundation.PCWSTR value) => value.Value;

	public static explicit operator global::Windows.Win32.Foundation.PCWSTR(char* value) => new global::Windows.Win32.Foundation.PCWSTR(value);

	/// <summary>
	/// Equality compares addresses, not text: two copies of the same string at different addresses
	/// are unequal.
	/// </summary>
	public bool Equals(global::Windows.Win32.Foundation.PCWSTR other) => this.Value == other.Value;

	public override bool Equals(object? obj) => obj is global::Windows.Win32.Foundation.PCWSTR other && this.Equals(other);

	/// <summary>
	/// The pointer is cast to int, which in a 64-bit process keeps only its low 32 bits.
	/// </summary>
	public override int GetHashCode() => (int)this.Value;

	/// <summary>
	/// Copies characters up to the null terminator into a new string; a null pointer gives null.
	/// </summary>
	public override string? ToString() => this.Value is null ? null : new string(this.Value);

	private string? DebuggerDisplay => this.ToString();
}
