using System.Buffers;
using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.System.Threading;

namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// Takes a point-in-time snapshot of the desktop's top-level windows. This is polling,
/// deliberately: window-creation events were measured at 31 % missed or delayed launches and
/// would produce phantom captures. Windows Graphics Capture works on an HWND
/// however it was acquired, so the method is free.
/// </summary>
public static class WindowEnumerator
{
    /// <summary>Longest window title kept; titles are diagnostic, not matching input.</summary>
    private const int MaxTitleLength = 512;

    /// <summary>Longest process image path read; enough for any installed game.</summary>
    private const int MaxImagePathLength = 1024;

    /// <summary>
    /// Every visible-or-not top-level window, in Z-order (front to back) as the desktop reports it.
    /// Cloaked and minimized windows are included and marked, so the difference between "not open
    /// yet" and "on another desktop" is answerable.
    /// </summary>
    public static IReadOnlyList<WindowInfo> Snapshot()
    {
        // A starting size only; the list grows if the desktop has more top-level windows.
        var results = new List<WindowInfo>(capacity: 256);
        // Names are resolved per process: one OpenProcess instead of one per window.
        var executables = new Dictionary<uint, string?>(capacity: 64);

        // EnumWindows visits only top-level windows. Each one is described on the calling thread
        // before the next is visited.
        PInvoke.EnumWindows(
            (hwnd, _) =>
            {
                try
                {
                    // Null means the window vanished or its rectangle could not be read, and the
                    // window is left out of the snapshot.
                    var info = Describe(hwnd, executables);
                    if (info is not null)
                    {
                        results.Add(info);
                    }
                }
                catch
                {
                    // One unreadable window must not lose the rest of the snapshot.
                }

                // Returning false would end EnumWindows at this window. True is returned even
                // after a skipped or failed window, so the walk always covers the whole desktop.
                return true;
            },
            0);

        return results;
    }

    private static WindowInfo? Describe(HWND hwnd, Dictionary<uint, string?> executables)
    {
        // A handle can be destroyed between enumeration and this call, so a vanished window is
        // dropped instead of being reported with empty fields.
        if (!PInvoke.IsWindow(hwnd))
        {
            return null;
        }

        if (!PInvoke.GetWindowRect(hwnd, out var bounds))
        {
            return null;
        }

        PInvoke.GetClientRect(hwnd, out var client);

        uint processId;
        unsafe
        {
            PInvoke.GetWindowThreadProcessId(hwnd, &processId);
        }

        // Null answers are cached too, so a process that denies access is opened once per
        // snapshot, not once per window.
        if (!executables.TryGetValue(processId, out var executableName))
        {
            executableName = TryGetExecutableName(processId);
            executables[processId] = executableName;
        }

        return new WindowInfo(
            Handle: ToHandle(hwnd),
            ProcessId: processId,
            ExecutableName: executableName,
            Title: GetTitle(hwnd),
            Bounds: new WindowRect(bounds.left, bounds.top, bounds.right, bounds.bottom),
            ClientArea: new WindowSize(client.right - client.left, client.bottom - client.top),
            IsVisible: PInvoke.IsWindowVisible(hwnd),
            IsMinimized: PInvoke.IsIconic(hwnd),
            IsCloaked: IsCloaked(hwnd));
    }

    /// <summary>
    /// The record carries a plain nint so callers need no CsWin32 types.
    /// </summary>
    private static unsafe nint ToHandle(HWND hwnd) => (nint)hwnd.Value;

    /// <summary>Title text without the fixed-buffer and length-without-terminator traps.</summary>
    private static string GetTitle(HWND hwnd)
    {
        // The length excludes the terminator, and it can overstate the text, so the copied count,
        // not this value, bounds the string.
        var length = PInvoke.GetWindowTextLength(hwnd);
        if (length <= 0)
        {
            return string.Empty;
        }

        // The buffer holds at most 512 characters plus the terminator. For example, a 40-character
        // title gets a 41-char stack buffer, while a 900-character one gets a 513-char heap array
        // and is cut to 512.
        Span<char> buffer = Math.Min(length, MaxTitleLength) + 1 <= 256
            ? stackalloc char[Math.Min(length, MaxTitleLength) + 1]
            : new char[Math.Min(length, MaxTitleLength) + 1];
        // GetWindowText writes at most buffer length minus one characters and a terminator, and it
        // returns the count without the terminator.
        var copied = PInvoke.GetWindowText(hwnd, buffer);
        return copied <= 0 ? string.Empty : new string(buffer[..copied]);
    }

    /// <summary>
    /// <see langword="true"/> when DWM reports the window cloaked. Failure (a process that renders no
    /// composed output, or stale state) reads as <see langword="false"/>: an unknown is not grounds to
    /// drop a candidate, and the capture error is the authoritative signal.
    /// </summary>
    internal static bool IsCloaked(HWND hwnd)
    {
        // DWMWA_CLOAKED is returned as a 32-bit value.
        Span<byte> buffer = stackalloc byte[sizeof(uint)];
        var result = PInvoke.DwmGetWindowAttribute(
            hwnd,
            DWMWINDOWATTRIBUTE.DWMWA_CLOAKED,
            buffer);

        if (result.Failed)
        {
            return false;
        }

        // Any non-zero value counts as cloaked, whatever the reason bits say.
        return BinaryPrimitives.ReadUInt32LittleEndian(buffer) != 0;
    }

    /// <summary>
    /// The running executable's file name (for example <c>Monster Hunter Wilds.exe</c>), or
    /// <see langword="null"/> when the process cannot be opened - protected and elevated processes
    /// commonly deny read access to a non-elevated caller.
    /// </summary>
    private static string? TryGetExecutableName(uint processId)
    {
        // Zero is the System Idle process, which OpenProcess refuses.
        if (processId == 0)
        {
            return null;
        }

        // Limited query rights are all QueryFullProcessImageName needs, and more processes grant
        // them than full query access.
        using var handle = PInvoke.OpenProcess_SafeHandle(PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (handle.IsInvalid)
        {
            return null;
        }

        // Rent may return a longer array, and the size below offers all of it.
        var buffer = ArrayPool<char>.Shared.Rent(MaxImagePathLength);
        try
        {
            // On input this is the capacity. On output it is the characters written, without the
            // terminator.
            uint size = (uint)buffer.Length;
            if (!PInvoke.QueryFullProcessImageName(handle, PROCESS_NAME_FORMAT.PROCESS_NAME_WIN32, buffer, ref size))
            {
                return null;
            }

            var path = buffer.AsSpan(0, (int)size);
            // Both separators are accepted. A name with neither is returned whole.
            var separator = path.LastIndexOfAny('\\', '/');
            return new string(separator < 0 ? path : path[(separator + 1)..]);
        }
        finally
        {
            ArrayPool<char>.Shared.Return(buffer);
        }
    }
}
