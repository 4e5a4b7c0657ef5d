namespace Windows.Win32.UI.WindowsAndMessaging;

#pragma warning disable CS1591

/// <summary>Called once per top-level window by <c>EnumWindows</c>; return false to stop.</summary>
/// <remarks>The documentation for this member is available at <see href="https://learn.microsoft.com/windows/win32/api/winuser/nc-winuser-wndenumproc">WNDENUMPROC</see>.</remarks>
[global::System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
internal delegate global::Windows.Win32.Foundation.BOOL WNDENUMPROC(global::Windows.Win32.Foundation.HWND param0, global::Windows.Win32.Foundation.LPARAM param1);
