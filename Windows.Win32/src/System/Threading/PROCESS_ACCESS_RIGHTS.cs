namespace Windows.Win32.System.Threading;

#pragma warning disable CS1591

/// <summary>The access asked for when a process is opened.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/procthread/process-security-and-access-rights">Process security and access rights</see>.</remarks>
[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal enum PROCESS_ACCESS_RIGHTS : uint
{
	/// <summary>
	/// Enough for QueryFullProcessImageName, and granted to more callers than the full
	/// PROCESS_QUERY_INFORMATION right.
	/// </summary>
	PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000U,
}
