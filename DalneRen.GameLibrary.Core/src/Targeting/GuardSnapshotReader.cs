/*
 * Builds a GuardSnapshot from live Win32 state for one target window and an optional captured
 * monitor, leaving every decision to ContainmentGuard. Read runs ReadCore through Guarded.Run and
 * passes a rejecting snapshot alongside it. ReadCore returns that same rejecting shape itself when
 * the handle is zero or no longer names a window. Otherwise it gathers bounds, foreground, nearest
 * monitor, executable name, fullscreen state and visibility, and its helpers turn a failed query
 * into null, false or empty bounds instead of throwing.
 */
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.System.Threading;
using Windows.Win32.UI.Shell;

namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// Reads a <see cref="GuardSnapshot"/> from live window state. The thin edge over
/// <see cref="ContainmentGuard"/>: it reads, the guard decides.
/// </summary>
public static class GuardSnapshotReader
{
    /// <summary>
    /// Reads the live state for a window that may already be gone.
    /// </summary>
    public static GuardSnapshot Read(
        nint targetHandle,
        nint capturedMonitorHandle = 0,
        Diagnostics.ILogger? logger = null)
    {
        // The last argument has TargetWindowExists false, which Evaluate turns into a
        // TargetWindowGone verdict at every tier, Background included.
        return Diagnostics.Guarded.Run(
            logger ?? Diagnostics.NullLogger.Instance,
            "guard",
            "read containment snapshot",
            () => ReadCore(targetHandle, capturedMonitorHandle),
            Rejecting(targetHandle, capturedMonitorHandle));
    }

    private static GuardSnapshot ReadCore(nint targetHandle, nint capturedMonitorHandle)
    {
        var hwnd = new HWND(targetHandle);

        // Both the rejecting path and the live path keep the caller's handles in the snapshot, so
        // it still records which window and monitor were asked about.
        if (targetHandle == 0 || !PInvoke.IsWindow(hwnd))
            return Rejecting(targetHandle, capturedMonitorHandle);

        PInvoke.GetWindowRect(hwnd, out var targetRect);
        var foreground = PInvoke.GetForegroundWindow();
        var targetMonitor = PInvoke.MonitorFromWindow(hwnd, MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST);

        // Without a captured monitor the bounds stay empty and the captured handle stays zero, so
        // Evaluate fails this snapshot at its monitor checks for any non-Background tier.
        var monitorBounds = capturedMonitorHandle != 0
            ? ReadMonitorBounds(capturedMonitorHandle)
            : default(WindowRect);

        // TargetIsDormant is wider than TargetIsMinimized: a hidden or cloaked window is dormant
        // without being minimized.
        return new GuardSnapshot(
            TargetWindowExists: true,
            TargetHandle: targetHandle,
            ForegroundHandle: ToHandle(foreground),
            TargetExecutableName: ReadExecutableName(hwnd),
            TargetBounds: new WindowRect(targetRect.left, targetRect.top, targetRect.right, targetRect.bottom),
            TargetMonitorHandle: ToHandle(targetMonitor),
            CapturedMonitorHandle: capturedMonitorHandle,
            CapturedMonitorBounds: monitorBounds,
            ExclusiveFullscreenActive: ReadExclusiveFullscreen(),
            TargetIsMinimized: PInvoke.IsIconic(hwnd),
            TargetIsDormant: PInvoke.IsIconic(hwnd)
                || !PInvoke.IsWindowVisible(hwnd)
                || WindowEnumerator.IsCloaked(hwnd));
    }

    /// <summary>
    /// Whether the shell reports a Direct3D application running in exclusive fullscreen,
    /// which selects the guard's fresh-DC fallback.
    /// </summary>
    /// <remarks>
    /// A failed or throwing query reports false.
    /// </remarks>
    private static bool ReadExclusiveFullscreen()
    {
        try
        {
            // Out-of-memory is the one exception left to propagate; a failed HRESULT or any other
            // exception reports no exclusive fullscreen.
            var hr = PInvoke.SHQueryUserNotificationState(out var state);
            return hr.Succeeded && state == QUERY_USER_NOTIFICATION_STATE.QUNS_RUNNING_D3D_FULL_SCREEN;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    private static WindowRect ReadMonitorBounds(nint monitorHandle)
    {
        // GetMonitorInfo reads cbSize to know which structure it is filling, so it must be set
        // first. rcMonitor is the whole display rather than the work area, so coverage is judged
        // against the full monitor.
        var info = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };

        if (!PInvoke.GetMonitorInfo(new HMONITOR(monitorHandle), ref info))
            return default;

        return new WindowRect(
            info.rcMonitor.left,
            info.rcMonitor.top,
            info.rcMonitor.right,
            info.rcMonitor.bottom);
    }

    private static string? ReadExecutableName(HWND hwnd)
    {
        PInvoke.GetWindowThreadProcessId(hwnd, out var processId);

        // A null name surfaces in Evaluate's mismatch message as "<unreadable>" rather than as a
        // made-up name.
        if (processId == 0)
            return null;

        using var process = PInvoke.OpenProcess_SafeHandle(
            PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION,
            false,
            processId);

        if (process.IsInvalid)
            return null;

        // length goes in as the buffer's capacity and comes back as the count actually written. A
        // path that does not fit makes the query fail, which yields null.
        var buffer = new char[1024];
        uint length = (uint)buffer.Length;

        if (!PInvoke.QueryFullProcessImageName(process, PROCESS_NAME_FORMAT.PROCESS_NAME_WIN32, buffer, ref length))
            return null;

        // Only the file name is kept, matching what ExecutableName.Matches compares after it
        // strips any directory.
        return Path.GetFileName(new string(buffer, 0, (int)length));
    }

    private static GuardSnapshot Rejecting(nint targetHandle, nint capturedMonitorHandle) =>
        new(
            TargetWindowExists: false,
            TargetHandle: targetHandle,
            ForegroundHandle: 0,
            TargetExecutableName: null,
            TargetBounds: default,
            TargetMonitorHandle: 0,
            CapturedMonitorHandle: capturedMonitorHandle,
            CapturedMonitorBounds: default,
            ExclusiveFullscreenActive: false,
            TargetIsMinimized: false,
            TargetIsDormant: false);

    /// <summary>
    /// HWND and HMONITOR carry a pointer-typed Value, so turning either into nint needs an unsafe
    /// context.
    /// </summary>
    private static unsafe nint ToHandle(HWND hwnd) => (nint)hwnd.Value;

    private static unsafe nint ToHandle(HMONITOR monitor) => (nint)monitor.Value;
}
