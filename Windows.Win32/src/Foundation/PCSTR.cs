/*
 * Wraps a pointer to a zero-terminated byte string; it is measured by scanning for the terminator
 * and decoded on demand with Encoding.Default.
 */
namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

[global::System.Diagnostics.DebuggerDisplayAttribute("{DebuggerDisplay}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal readonly unsafe partial struct PCSTR : global::System.IEquatable<global::Windows.Win32.Foundation.PCSTR>
{
	internal readonly byte* Value;

	[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2217:DoNotMarkEnumsWithFlags")]
	internal PCSTR(byte* value)
	{
		this.Value = value;
	}

	public static implicit operator byte*(global::Windows.Win32.Foundation.PCSTR value) => value.Value;

	public static explicit operator global::Windows.Win32.Foundation.PCSTR(byte* value) => new global::Windows.Win32.Foundation.PCSTR(value);

	public bool Equals(global::Windows.Win32.Foundation.PCSTR other) => this.Value == other.Value;

	public override bool Equals(object? obj) => obj is global::Windows.Win32.Foundation.PCSTR other && this.Equals(other);

	public override int GetHashCode() => (int)this.Value;

    /// <summary>
    /// Walks every byte on each call, so the cost grows with the string; for bytes 'a','b',0 it
    /// returns 2, and for a null pointer 0.
    /// </summary>
    internal int Length
    {
        get
        {
            byte* p = this.Value;
            if (p is null)
            {
                return 0;
            }

            while (*p != 0) p++;
            return (int)(p - this.Value);
        }
    }

    public override string? ToString()
    {
        // Length leaves out the terminator; which code page Encoding.Default uses depends on the
        // runtime.
        return this.Value is not null ? new string((sbyte*)this.Value, 0, this.Length, global::System.Text.Encoding.Default) : null;
    }

    internal global::System.ReadOnlySpan<byte> AsSpan()
    {
        // The span excludes the terminator and points into unmanaged memory, so it must not
        // outlive the buffer.
        return this.Value is not null ? new global::System.ReadOnlySpan<byte>(this.Value, this.Length) : default;
    }

    /// <summary>
    /// Uses the null-forgiving operator, though ToString returns null when Value is null.
    /// </summary>
    private string DebuggerDisplay => this.ToString()!;
}
