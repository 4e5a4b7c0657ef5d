/*
 * Mirrors a native tagged union with nested explicit-layout structs. The outer union puts a header
 * struct and a DECIMAL at offset 0. The header holds the tag, three reserved ushorts and a value
 * union whose 64-bit integer, raw pointer and blob all begin at the same byte. Reading any member
 * other than the one the tag names reinterprets those shared bytes.
 */
namespace Windows.Win32.System.Com.StructuredStorage;

#pragma warning disable CS1591

/// <summary>
/// A tagged value: <c>vt</c> says which member of the union is set. A <see cref="global::Windows.Win32.Foundation.DECIMAL"/>
/// overlays the whole structure, tag included.
/// </summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/propidlbase/ns-propidlbase-propvariant">PROPVARIANT</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal partial struct PROPVARIANT
{
	internal _Anonymous_e__Union Anonymous;

	[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
	internal partial struct _Anonymous_e__Union
	{
		[global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
		internal _Anonymous_e__Struct Anonymous;

		[global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
		internal global::Windows.Win32.Foundation.DECIMAL decVal;

		[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
		internal unsafe partial struct _Anonymous_e__Struct
		{
			internal ushort vt;

			internal ushort wReserved1;

			internal ushort wReserved2;

			internal ushort wReserved3;

			/// <summary>
			/// This field follows four ushorts, so with the default sequential layout it starts 8
			/// bytes into the header. Writing hVal, byref or blob overwrites the other two.
			/// </summary>
			internal _Value_e__Union Anonymous;

			[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
			[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
			internal partial struct _Value_e__Union
			{
				[global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
				internal long hVal;

				[global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
				internal void* byref;

				[global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
				internal _BLOB blob;
			}

			[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
			internal partial struct _BLOB
			{
				/// <summary>
				/// In a 64-bit process the pointer is aligned to offset 8 after this 4-byte count.
				/// The blob then takes 16 bytes, more than hVal's 8, and sets the size of the value
				/// union.
				/// </summary>
				internal uint cbSize;

				internal byte* pBlobData;
			}
		}
	}
}
