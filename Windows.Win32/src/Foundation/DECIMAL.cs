/*
 * Mirrors the 16-byte OLE DECIMAL layout and converts to and from System.Decimal by copying the
 * raw bytes, which relies on both types having the same layout. Two explicit-layout unions let the
 * scale and sign be read as two bytes or as one ushort, and the low part of the integer as two
 * uints or as one ulong.
 */
namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>
/// Represents an OLE <see langword="DECIMAL"/> value.
/// </summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/oleauto/ns-oleauto-decimal-r1">DECIMAL</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal partial struct DECIMAL
{
    // Decimal stores a 96 bit integer scaled by a variable power of 10
    // The scalefactor stored as 8 bits containing the power of 10
    // ranging from 0 to 28
	internal ushort wReserved;
	/// <summary>
	/// Holds scale and sign; for 1.5m the integer is 15 and the scale is 1.
	/// </summary>
	internal _Anonymous1_e__Union Anonymous1;
	/// <summary>
	/// Top 32 bits of the 96-bit integer; Lo64 in Anonymous2 holds the lower 64 bits.
	/// </summary>
	internal uint Hi32;
	internal _Anonymous2_e__Union Anonymous2;

    public DECIMAL(decimal value)
    {
        // Filling a local and then assigning this as a whole assigns every field, which a struct
        // constructor requires.
        DECIMAL @this;
        unsafe
        {
            *&@this = *(DECIMAL*)&value;
        }
        this = @this;
    }

    public static unsafe implicit operator decimal(DECIMAL value)
    {
        unsafe
        {
            // value is a by-value copy, so taking its address and reading it as decimal does not
            // touch the caller's data.
            return *(decimal*)&value;
        }
    }

    public static implicit operator DECIMAL(decimal value) => new DECIMAL(value);

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    internal partial struct _Anonymous1_e__Union
	{
		/// <summary>
		/// Anonymous and signscale share offset 0, so writing either changes the other; on
		/// little-endian hardware scale is the low byte.
		/// </summary>
		[global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
		internal _Anonymous1_e__Union._Anonymous_e__Struct Anonymous;

		[global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
		internal ushort signscale;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        internal partial struct _Anonymous_e__Struct
		{
			internal byte scale;

			internal byte sign;
		}
	}

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
    internal partial struct _Anonymous2_e__Union
	{
		/// <summary>
		/// Lo32 and Mid32 overlay Lo64, with Lo32 as its low half on little-endian hardware.
		/// </summary>
		[global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
		internal _Anonymous2_e__Union._Anonymous_e__Struct Anonymous;

		[global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
		internal ulong Lo64;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
        internal partial struct _Anonymous_e__Struct
		{
			internal uint Lo32;

			internal uint Mid32;
		}
	}
}
