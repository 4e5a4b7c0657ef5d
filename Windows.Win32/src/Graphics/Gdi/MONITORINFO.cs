namespace Windows.Win32.Graphics.Gdi;

#pragma warning disable CS1591

/// <summary>A display monitor's bounds and work area, in virtual-screen coordinates.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/winuser/ns-winuser-monitorinfo">MONITORINFO</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal partial struct MONITORINFO
{
	/// <summary>
	/// Must hold the struct's size before GetMonitorInfo, or the call fails.
	/// </summary>
	internal uint cbSize;

	internal global::Windows.Win32.Foundation.RECT rcMonitor;

	internal global::Windows.Win32.Foundation.RECT rcWork;

	/// <summary>
	/// MONITORINFOF_PRIMARY (1) here marks the primary monitor.
	/// </summary>
	internal uint dwFlags;
}
