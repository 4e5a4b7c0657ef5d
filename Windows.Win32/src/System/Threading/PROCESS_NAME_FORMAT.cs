namespace Windows.Win32.System.Threading;

#pragma warning disable CS1591

/// <summary>The path format <c>QueryFullProcessImageName</c> returns.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/winbase/nf-winbase-queryfullprocessimagenamew">QueryFullProcessImageName</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal enum PROCESS_NAME_FORMAT : uint
{
	/// <summary>
	/// Zero asks for a drive-letter path such as C:\Games\game.exe rather than a native device
	/// path.
	/// </summary>
	PROCESS_NAME_WIN32 = 0x00000000U,
}
