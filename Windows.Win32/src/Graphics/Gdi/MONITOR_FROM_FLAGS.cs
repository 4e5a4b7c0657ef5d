namespace Windows.Win32.Graphics.Gdi;

#pragma warning disable CS1591

/// <summary>Which monitor to return when a window intersects none.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-monitorfromwindow">MonitorFromWindow</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal enum MONITOR_FROM_FLAGS : uint
{
	/// <summary>
	/// Only this flag can yield a null handle; the other two always pick a monitor.
	/// </summary>
	MONITOR_DEFAULTTONULL = 0x00000000U,
	MONITOR_DEFAULTTOPRIMARY = 0x00000001U,
	MONITOR_DEFAULTTONEAREST = 0x00000002U,
}
