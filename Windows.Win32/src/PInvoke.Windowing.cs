/*
 * Declares the USER32, dwmapi, SHELL32 and KERNEL32 functions used to find windows and read their
 * text, size, visibility and monitor, and to identify their owning process. Every import is loaded
 * from System32 only and binds by exact name, using the W entry points for text. Where a function
 * takes a pointer, a second overload pins a Span, out or ref argument with fixed and forwards it
 * to the raw import. Only imports marked SetLastError leave an error code for
 * Marshal.GetLastWin32Error.
 */
namespace Windows.Win32;

#pragma warning disable CS1591

// The window, monitor and process queries the targeting layer makes.
internal static partial class PInvoke
{
    /// <summary>
    /// Non-zero only while the handle names an existing window; a closed window's handle can later
    /// be reused, so success does not prove it is the same window.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "IsWindow", ExactSpelling = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern global::Windows.Win32.Foundation.BOOL IsWindow([global::System.Runtime.InteropServices.OptionalAttribute()] global::Windows.Win32.Foundation.HWND hWnd);

    /// <summary>
    /// Non-zero while the window is minimized.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "IsIconic", ExactSpelling = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern global::Windows.Win32.Foundation.BOOL IsIconic(global::Windows.Win32.Foundation.HWND hWnd);

    /// <summary>
    /// Reflects the visible style of the window and its parents, not whether it is covered or
    /// off-screen.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "IsWindowVisible", ExactSpelling = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern global::Windows.Win32.Foundation.BOOL IsWindowVisible(global::Windows.Win32.Foundation.HWND hWnd);

    /// <summary>
    /// Fills the outer bounds, title bar and borders included, in screen coordinates; on failure it
    /// returns zero with the reason left in the last error.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "GetWindowRect", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern global::Windows.Win32.Foundation.BOOL GetWindowRect(global::Windows.Win32.Foundation.HWND hWnd, out global::Windows.Win32.Foundation.RECT lpRect);

    /// <summary>
    /// Client coordinates start at 0,0, so right and bottom are the client width and height.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "GetClientRect", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern global::Windows.Win32.Foundation.BOOL GetClientRect(global::Windows.Win32.Foundation.HWND hWnd, out global::Windows.Win32.Foundation.RECT lpRect);

    /// <summary>
    /// May return a zero handle when no window is in the foreground, for example while activation
    /// is changing.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "GetForegroundWindow", ExactSpelling = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern global::Windows.Win32.Foundation.HWND GetForegroundWindow();

    /// <summary>
    /// The flag chooses the fallback when the window intersects no monitor: null, the primary or
    /// the nearest.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "MonitorFromWindow", ExactSpelling = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern global::Windows.Win32.Graphics.Gdi.HMONITOR MonitorFromWindow(global::Windows.Win32.Foundation.HWND hwnd, global::Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS dwFlags);

    /// <summary>
    /// The caller must set cbSize to the size of MONITORINFO before the call; no last error is
    /// captured on failure.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "GetMonitorInfoW", ExactSpelling = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern global::Windows.Win32.Foundation.BOOL GetMonitorInfo(global::Windows.Win32.Graphics.Gdi.HMONITOR hMonitor, ref global::Windows.Win32.Graphics.Gdi.MONITORINFO lpmi);

    /// <summary>
    /// Returns the id of the thread that created the window and, when the pointer is not null,
    /// writes its process id; zero means the handle was not valid.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "GetWindowThreadProcessId", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern unsafe uint GetWindowThreadProcessId(global::Windows.Win32.Foundation.HWND hWnd, [global::System.Runtime.InteropServices.OptionalAttribute()] uint* lpdwProcessId);

	/// <inheritdoc cref="GetWindowThreadProcessId(global::Windows.Win32.Foundation.HWND, uint*)"/>
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
    internal static unsafe uint GetWindowThreadProcessId(global::Windows.Win32.Foundation.HWND hWnd, out uint lpdwProcessId)
    {
        // Pins the out variable for the call, so the process id is always requested through a
        // non-null pointer here.
        fixed (uint* lpdwProcessIdLocal = &lpdwProcessId)
            return GetWindowThreadProcessId(hWnd, lpdwProcessIdLocal);
    }

    /// <summary>
    /// Calls the callback once for each top-level window, passing lParam through, until the
    /// callback returns false or all windows have been visited.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "EnumWindows", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern global::Windows.Win32.Foundation.BOOL EnumWindows(global::Windows.Win32.UI.WindowsAndMessaging.WNDENUMPROC lpEnumFunc, global::Windows.Win32.Foundation.LPARAM lParam);

    /// <summary>
    /// Returns the length in characters without the terminator and may report more than the actual
    /// text, so a buffer of that length plus one fits the title.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "GetWindowTextLengthW", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern int GetWindowTextLength(global::Windows.Win32.Foundation.HWND hWnd);

    /// <summary>
    /// nMaxCount counts the terminator; the return is the number of characters copied without it,
    /// so longer titles are cut to nMaxCount - 1.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "GetWindowTextW", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
	internal static extern unsafe int GetWindowText(global::Windows.Win32.Foundation.HWND hWnd, char* lpString, int nMaxCount);

	/// <inheritdoc cref="GetWindowText(global::Windows.Win32.Foundation.HWND, char*, int)"/>
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
    internal static unsafe int GetWindowText(global::Windows.Win32.Foundation.HWND hWnd, global::System.Span<char> lpString)
    {
        // Passes the span's length as nMaxCount: a 16-char span yields at most 15 characters plus
        // the terminator, and the return value is the length to slice.
        fixed (char* lpStringLocal = lpString)
            return GetWindowText(hWnd, lpStringLocal, lpString.Length);
    }

    /// <summary>
    /// Writes the attribute into a caller buffer of cbAttribute bytes and reports the outcome as an
    /// HRESULT rather than through the last error; the buffer must match the attribute's size.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute", ExactSpelling = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
	internal static extern unsafe global::Windows.Win32.Foundation.HRESULT DwmGetWindowAttribute(global::Windows.Win32.Foundation.HWND hwnd, global::Windows.Win32.Graphics.Dwm.DWMWINDOWATTRIBUTE dwAttribute, void* pvAttribute, uint cbAttribute);

	/// <inheritdoc cref="DwmGetWindowAttribute(global::Windows.Win32.Foundation.HWND, global::Windows.Win32.Graphics.Dwm.DWMWINDOWATTRIBUTE, void*, uint)"/>
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
    internal static unsafe global::Windows.Win32.Foundation.HRESULT DwmGetWindowAttribute(global::Windows.Win32.Foundation.HWND hwnd, global::Windows.Win32.Graphics.Dwm.DWMWINDOWATTRIBUTE dwAttribute, global::System.Span<byte> pvAttribute)
    {
        // Passes the span's byte length as cbAttribute, so for DWMWA_CLOAKED a 4-byte span
        // receives the value, which is non-zero when the window is cloaked.
        fixed (byte* pvAttributeLocal = pvAttribute)
            return DwmGetWindowAttribute(hwnd, dwAttribute, pvAttributeLocal, (uint)pvAttribute.Length);
    }

    /// <summary>
    /// Reports the interactive user's notification state through the out value, such as whether a
    /// full-screen application is running; the HRESULT must succeed before that value is read.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("SHELL32.dll", EntryPoint = "SHQueryUserNotificationState", ExactSpelling = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
	internal static extern global::Windows.Win32.Foundation.HRESULT SHQueryUserNotificationState(out global::Windows.Win32.UI.Shell.QUERY_USER_NOTIFICATION_STATE pquns);

    /// <summary>
    /// Returns a zero handle on failure, with the reason in the last error; a handle that was
    /// opened must be closed.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "OpenProcess", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
	internal static extern global::Windows.Win32.Foundation.HANDLE OpenProcess(global::Windows.Win32.System.Threading.PROCESS_ACCESS_RIGHTS dwDesiredAccess, global::Windows.Win32.Foundation.BOOL bInheritHandle, uint dwProcessId);

	/// <inheritdoc cref="OpenProcess(global::Windows.Win32.System.Threading.PROCESS_ACCESS_RIGHTS, global::Windows.Win32.Foundation.BOOL, uint)"/>
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
    internal static global::Microsoft.Win32.SafeHandles.SafeFileHandle OpenProcess_SafeHandle(global::Windows.Win32.System.Threading.PROCESS_ACCESS_RIGHTS dwDesiredAccess, global::Windows.Win32.Foundation.BOOL bInheritHandle, uint dwProcessId)
    {
        // Wraps the raw handle in an owning SafeFileHandle so disposing it closes the process
        // handle; a failed open gives a handle whose IsInvalid is true, since zero counts as
        // invalid.
        global::Windows.Win32.Foundation.HANDLE __result = OpenProcess(dwDesiredAccess, bInheritHandle, dwProcessId);
        return new global::Microsoft.Win32.SafeHandles.SafeFileHandle((nint)__result, ownsHandle: true);
    }

    /// <summary>
    /// lpdwSize goes in as the buffer size in characters and comes back as the number of characters
    /// written, terminator excluded; a buffer that is too small makes the call fail.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "QueryFullProcessImageNameW", ExactSpelling = true, SetLastError = true)]
	[global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
	[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
	internal static extern unsafe global::Windows.Win32.Foundation.BOOL QueryFullProcessImageName(global::Windows.Win32.Foundation.HANDLE hProcess, global::Windows.Win32.System.Threading.PROCESS_NAME_FORMAT dwFlags, char* lpExeName, uint* lpdwSize);

	/// <inheritdoc cref="QueryFullProcessImageName(global::Windows.Win32.Foundation.HANDLE, global::Windows.Win32.System.Threading.PROCESS_NAME_FORMAT, char*, uint*)"/>
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
    internal static unsafe global::Windows.Win32.Foundation.BOOL QueryFullProcessImageName(global::System.Runtime.InteropServices.SafeHandle hProcess, global::Windows.Win32.System.Threading.PROCESS_NAME_FORMAT dwFlags, global::System.Span<char> lpExeName, ref uint lpdwSize)
    {
        // Records whether DangerousAddRef took a reference, so the finally releases only one that
        // was actually taken.
        bool hProcessAddRef = false;
        try
        {
            // Holds a reference for the call, so a Dispose on another thread cannot close the
            // handle, and let its value be reused, while the native call is using it.
            hProcess.DangerousAddRef(ref hProcessAddRef);
            // The span and lpdwSize are pinned so the native call writes into them in place;
            // lpdwSize is passed separately, so it should start at the span's length.
            fixed (char* lpExeNameLocal = lpExeName)
            fixed (uint* lpdwSizeLocal = &lpdwSize)
                return QueryFullProcessImageName((global::Windows.Win32.Foundation.HANDLE)hProcess.DangerousGetHandle(), dwFlags, lpExeNameLocal, lpdwSizeLocal);
        }
        finally
        {
            if (hProcessAddRef)
                hProcess.DangerousRelease();
        }
    }
}
