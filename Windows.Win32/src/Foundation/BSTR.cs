/*
 * Wraps a raw pointer to a COM Automation BSTR and converts it to and from char*, nint, string and
 * ReadOnlySpan<char>. Length and the span conversion read the 4-byte byte count stored just before
 * the first character, so Value must be null or point at a real BSTR. Equality and hashing compare
 * the pointer, not the text.
 */
namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>
/// Represents the COM Automation BSTR string type.
/// </summary>
/// <remarks>The documentation for this member is available at <see href="http://msdn.microsoft.com/library/aa449521.aspx">BSTR</see>.</remarks>
[global::System.Diagnostics.DebuggerDisplayAttribute("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal readonly unsafe partial struct BSTR : global::System.IEquatable<global::Windows.Win32.Foundation.BSTR>
{
	/// <summary>
	/// Points at the first character, not at the length prefix; null stands for no string.
	/// </summary>
	internal readonly char* Value;

	[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2217:DoNotMarkEnumsWithFlags")]
	internal BSTR(char* value)
	{
		this.Value = value;
	}

	internal BSTR(nint value) : this((char*)value)
	{
	}

	public static implicit operator char*(global::Windows.Win32.Foundation.BSTR value) => value.Value;

	public static explicit operator global::Windows.Win32.Foundation.BSTR(char* value) => new global::Windows.Win32.Foundation.BSTR(value);

	public static bool operator ==(global::Windows.Win32.Foundation.BSTR left, global::Windows.Win32.Foundation.BSTR right) => left.Value == right.Value;

	public static bool operator !=(global::Windows.Win32.Foundation.BSTR left, global::Windows.Win32.Foundation.BSTR right) => !(left == right);

	public bool Equals(global::Windows.Win32.Foundation.BSTR other) => this.Value == other.Value;

	public override bool Equals(object? obj) => obj is global::Windows.Win32.Foundation.BSTR other && this.Equals(other);

    public override int GetHashCode()
    {
        // The pointer is cut to 32 bits, so different pointers can share a hash, while Equals
        // still compares the full address.
        return (int)this.Value;
    }

    public override string? ToString()
    {
        // A null pointer yields null rather than an empty string; otherwise the length comes from
        // the prefix, so embedded null characters are kept.
        return this.Value is not null ? global::System.Runtime.InteropServices.Marshal.PtrToStringBSTR((nint)this.Value) : null;
    }

    public static implicit operator nint(BSTR value) => (nint)value.Value;

    public static explicit operator BSTR(nint value) => new BSTR((char*)value.ToPointer());

    public static explicit operator BSTR(nuint value) => new BSTR((char*)value.ToPointer());

    /// <summary>
    /// The prefix counts bytes, so it is divided by the 2-byte char size: a prefix of 10 gives
    /// Length 5, and a null pointer gives 0.
    /// </summary>
    internal int Length => this.Value is not null ? *((int*)this.Value - 1) / (int)(global::System.Runtime.CompilerServices.Unsafe.SizeOf<char>()) : 0;

    /// <summary>
    /// Views the same memory without copying, so the span is valid only until the BSTR is freed.
    /// </summary>
    public static implicit operator global::System.ReadOnlySpan<char>(BSTR bstr) { return bstr.Value is null ? default : new global::System.ReadOnlySpan<char>(bstr.Value, *((int*)bstr.Value - 1) / (int)(global::System.Runtime.CompilerServices.Unsafe.SizeOf<char>())); }

    internal global::System.ReadOnlySpan<char> AsSpan() => (global::System.ReadOnlySpan<char>)this;
}
