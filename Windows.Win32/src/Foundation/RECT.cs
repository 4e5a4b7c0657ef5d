namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>The coordinates of a rectangle's upper-left and lower-right corners.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/windef/ns-windef-rect">RECT</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal partial struct RECT
{
	/// <summary>
	/// Right and bottom lie just past the edge: left 10 and right 110 make 100 pixels.
	/// </summary>
	internal int left;

	internal int top;

	internal int right;

	internal int bottom;
}
