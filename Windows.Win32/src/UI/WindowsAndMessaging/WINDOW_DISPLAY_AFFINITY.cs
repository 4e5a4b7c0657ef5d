namespace Windows.Win32.UI.WindowsAndMessaging;

#pragma warning disable CS1591

/// <summary>Where a window's content may be displayed.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-setwindowdisplayaffinity">SetWindowDisplayAffinity</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal enum WINDOW_DISPLAY_AFFINITY : uint
{
	WDA_NONE = 0x00000000U,
	WDA_MONITOR = 0x00000001U,
	/// <summary>
	/// Includes the WDA_MONITOR bit (0x1); the window is left out of captures instead of showing
	/// black.
	/// </summary>
	WDA_EXCLUDEFROMCAPTURE = 0x00000011U,
}
