/*
 * Wraps an untyped Win32 handle pointer with null checks, pointer-identity equality, a hex
 * ToString and conversions to and from void*, nint and nuint. Handle values pass through
 * unchanged; nothing here opens or closes the object behind them.
 */
namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>
/// A handle to an object.
/// </summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/winprog/windows-data-types">HANDLE</see>.</remarks>
[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal readonly unsafe partial struct HANDLE : global::System.IEquatable<global::Windows.Win32.Foundation.HANDLE>
{
	/// <summary>
	/// Raw handle value; a default struct holds null, which is what Null returns and IsNull tests.
	/// </summary>
	internal readonly void* Value;

	/// <summary>
	/// Represents a <see langword="null" /> value that can be assigned to a <see cref="HANDLE"/>.
	/// </summary>
	internal static global::Windows.Win32.Foundation.HANDLE Null => default;

	/// <summary>
	/// Indicates whether this instance is <see langword="null" />.
	/// </summary>
	internal bool IsNull => this.Value == null;

	[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2217:DoNotMarkEnumsWithFlags")]
    internal HANDLE(void* value)
	{
		this.Value = value;
	}

	internal HANDLE(nint value) : this((void*)value)
	{
	}

	public static implicit operator void*(global::Windows.Win32.Foundation.HANDLE value) => value.Value;

	public static explicit operator global::Windows.Win32.Foundation.HANDLE(void* value) => new global::Windows.Win32.Foundation.HANDLE(value);

	public static bool operator ==(global::Windows.Win32.Foundation.HANDLE left, global::Windows.Win32.Foundation.HANDLE right) => left.Value == right.Value;

	public static bool operator !=(global::Windows.Win32.Foundation.HANDLE left, global::Windows.Win32.Foundation.HANDLE right) => !(left == right);

	public bool Equals(global::Windows.Win32.Foundation.HANDLE other) => this.Value == other.Value;

	public override bool Equals(object? obj) => obj is global::Windows.Win32.Foundation.HANDLE other && this.Equals(other);

	/// <summary>
	/// Cuts the pointer to 32 bits, so distinct handles may share a hash; equality still uses the
	/// full value.
	/// </summary>
	public override int GetHashCode() => (int)this.Value;

	/// <summary>
	/// Converts to nuint first so the address prints unsigned, e.g. a handle value of 420 prints as
	/// 0x1a4.
	/// </summary>
	public override string ToString() => $"0x{(nuint)this.Value:x}";
    /// <summary>
    /// Going to nint is implicit because nothing is lost; the reverse is explicit because any
    /// integer can be turned into a handle.
    /// </summary>
    public static implicit operator nint(HANDLE value) => (nint)value.Value;

    public static explicit operator HANDLE(nint value) => new HANDLE(value.ToPointer());

    public static explicit operator HANDLE(nuint value) => new HANDLE(value.ToPointer());
}
