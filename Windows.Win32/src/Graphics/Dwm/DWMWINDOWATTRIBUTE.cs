namespace Windows.Win32.Graphics.Dwm;

#pragma warning disable CS1591

/// <summary>The window attributes the Desktop Window Manager reports.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/dwmapi/ne-dwmapi-dwmwindowattribute">DWMWINDOWATTRIBUTE</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal enum DWMWINDOWATTRIBUTE
{
	/// <summary>
	/// Must equal the native value 14; the cloaked flag comes back as a 4-byte value.
	/// </summary>
	DWMWA_CLOAKED = 14,
}
