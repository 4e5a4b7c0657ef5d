namespace Windows.Win32.Foundation;

#pragma warning disable CS1591

/// <summary>What a wait function returned.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/synchapi/nf-synchapi-waitforsingleobject">WaitForSingleObject</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal enum WAIT_EVENT : uint
{
	/// <summary>
	/// Zero means the awaited object was signalled.
	/// </summary>
	WAIT_OBJECT_0 = 0x00000000U,
	WAIT_ABANDONED = 0x00000080U,
	WAIT_IO_COMPLETION = 0x000000C0U,
	WAIT_TIMEOUT = 0x00000102U,
	/// <summary>
	/// All bits set, the same as (uint)-1.
	/// </summary>
	WAIT_FAILED = 0xFFFFFFFFU,
}
