namespace Windows.Win32.Security;

#pragma warning disable CS1591

/// <summary>The security descriptor for an object, and whether its handle is inheritable.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/wtypesbase/ns-wtypesbase-security_attributes">SECURITY_ATTRIBUTES</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal unsafe partial struct SECURITY_ATTRIBUTES
{
	/// <summary>
	/// Set to sizeof(SECURITY_ATTRIBUTES) before the structure is passed to Windows.
	/// </summary>
	internal uint nLength;

	/// <summary>
	/// Null gives the object the default security descriptor.
	/// </summary>
	internal void* lpSecurityDescriptor;

	internal global::Windows.Win32.Foundation.BOOL bInheritHandle;
}
