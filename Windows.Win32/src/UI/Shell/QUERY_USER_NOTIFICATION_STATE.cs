namespace Windows.Win32.UI.Shell;

#pragma warning disable CS1591

/// <summary>What the interactive user is doing, as the shell judges it for notifications.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/shellapi/ne-shellapi-query_user_notification_state">QUERY_USER_NOTIFICATION_STATE</see>.</remarks>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal enum QUERY_USER_NOTIFICATION_STATE
{
	/// <summary>
	/// Values start at 1, so a zero value means no state was read.
	/// </summary>
	QUNS_NOT_PRESENT = 1,
	QUNS_BUSY = 2,
	QUNS_RUNNING_D3D_FULL_SCREEN = 3,
	QUNS_PRESENTATION_MODE = 4,
	/// <summary>
	/// The one state with no reason to hold notifications back.
	/// </summary>
	QUNS_ACCEPTS_NOTIFICATIONS = 5,
	QUNS_QUIET_TIME = 6,
	QUNS_APP = 7,
}
