/*
 * Wraps a window handle pointer with the same null checks, pointer equality, hex formatting and
 * integer conversions as HANDLE, plus an implicit conversion to HANDLE.
 */
namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>
/// A handle to a window.
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal readonly unsafe partial struct HWND : global::System.IEquatable<global::Windows.Win32.Foundation.HWND>
{
	/// <summary>
	/// Raw window handle; default, Null and a zero pointer are the same value.
	/// </summary>
	internal readonly void* Value;

	/// <summary>
	/// Represents a <see langword="null" /> value that can be assigned to a <see cref="HWND"/>.
	/// </summary>
	internal static global::Windows.Win32.Foundation.HWND Null => default;

	/// <summary>
	/// Indicates whether this instance is <see langword="null" />.
	/// </summary>
	internal bool IsNull => this.Value == null;

	[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2217:DoNotMarkEnumsWithFlags")]
    internal HWND(void* value)
	{
		this.Value = value;
	}

	internal HWND(nint value) : this((void*)value)
	{
	}

	public static implicit operator void*(global::Windows.Win32.Foundation.HWND value) => value.Value;

	public static explicit operator global::Windows.Win32.Foundation.HWND(void* value) => new global::Windows.Win32.Foundation.HWND(value);

	public static bool operator ==(global::Windows.Win32.Foundation.HWND left, global::Windows.Win32.Foundation.HWND right) => left.Value == right.Value;

	public static bool operator !=(global::Windows.Win32.Foundation.HWND left, global::Windows.Win32.Foundation.HWND right) => !(left == right);

	public bool Equals(global::Windows.Win32.Foundation.HWND other) => this.Value == other.Value;

	public override bool Equals(object? obj) => obj is global::Windows.Win32.Foundation.HWND other && this.Equals(other);

	/// <summary>
	/// Same 32-bit cut as in HANDLE; equal handles always hash equally.
	/// </summary>
	public override int GetHashCode() => (int)this.Value;

	public override string ToString() => $"0x{(nuint)this.Value:x}";
    /// <summary>
    /// Implicit out, explicit in: any nint or nuint can be wrapped, so making a window handle from
    /// a number must be written out.
    /// </summary>
    public static implicit operator nint(HWND value) => (nint)value.Value;

    public static explicit operator HWND(nint value) => new HWND(value.ToPointer());

    public static explicit operator HWND(nuint value) => new HWND(value.ToPointer());

    /// <summary>
    /// Copies the same pointer into a HANDLE, so a window handle can be passed where a general
    /// handle parameter is expected.
    /// </summary>
    public static implicit operator HANDLE(HWND value) => new HANDLE(value.Value);
}
