using System.Runtime.InteropServices;

namespace DalneRen.GameLibrary.Core.Diagnostics;

/// <summary>
/// Decodes the HRESULTs Media Foundation and WASAPI actually surface, so log lines
/// carry a symbolic name instead of an opaque hex code.
/// </summary>
public static class Hresult
{
    /// <summary>
    /// The keys are signed because Exception.HResult and ExternalException.ErrorCode are int. The
    /// unchecked casts reinterpret failure codes with the high bit set, so 0x887A0005 is stored as
    /// -2005270523.
    /// </summary>
    private static readonly Dictionary<int, string> KnownCodes = new()
    {
        // DXGI
        [unchecked((int)0x887A0005)] = "DXGI_ERROR_DEVICE_REMOVED",
        [unchecked((int)0x887A0007)] = "DXGI_ERROR_DEVICE_RESET",
        [unchecked((int)0x887A0006)] = "DXGI_ERROR_DRIVER_INTERNAL_ERROR",
        [unchecked((int)0x887A0004)] = "DXGI_ERROR_UNSUPPORTED",
        [unchecked((int)0x887A002B)] = "DXGI_ERROR_ACCESS_DENIED",
        [unchecked((int)0x887A0027)] = "DXGI_ERROR_NOT_CURRENTLY_AVAILABLE",

        // Media Foundation sink writer / transforms
        [unchecked((int)0xC00D3E85)] = "MF_E_SHUTDOWN",
        [unchecked((int)0xC00D36B4)] = "MF_E_INVALIDMEDIATYPE",
        [unchecked((int)0xC00D36B3)] = "MF_E_INVALIDSTREAMNUMBER",
        [unchecked((int)0xC00D36BC)] = "MF_E_UNSUPPORTED_D3D_TYPE",
        [unchecked((int)0xC00D5212)] = "MF_E_TRANSFORM_TYPE_NOT_SET",
        [unchecked((int)0xC00D36DC)] = "MF_E_NOT_INITIALIZED",

        // WASAPI
        [unchecked((int)0x88890001)] = "AUDCLNT_E_NOT_INITIALIZED",
        [unchecked((int)0x88890004)] = "AUDCLNT_E_DEVICE_INVALIDATED",
        [unchecked((int)0x88890008)] = "AUDCLNT_E_UNSUPPORTED_FORMAT",
        [unchecked((int)0x8889000A)] = "AUDCLNT_E_DEVICE_IN_USE",
        [unchecked((int)0x88890010)] = "AUDCLNT_E_EVENTHANDLE_NOT_SET",

        // Win32 / COM
        [unchecked((int)0x80070578)] = "ERROR_INVALID_WINDOW_HANDLE",
        [unchecked((int)0x80070005)] = "E_ACCESSDENIED",
        [unchecked((int)0x80070057)] = "E_INVALIDARG",
        [unchecked((int)0x8007000E)] = "E_OUTOFMEMORY",
        [unchecked((int)0x80004001)] = "E_NOTIMPL",
        [unchecked((int)0x80004002)] = "E_NOINTERFACE",
        [unchecked((int)0x80004005)] = "E_FAIL",

        // Disk
        [unchecked((int)0x80070070)] = "ERROR_DISK_FULL",
        [unchecked((int)0x80070027)] = "ERROR_HANDLE_DISK_FULL"
    };

    /// <summary>
    /// Formats an HRESULT as hex plus a symbolic name when one is known, e.g.
    /// <c>0xC00D3E85 MF_E_SHUTDOWN</c>. Unknown codes are returned as hex alone, so
    /// this never hides information by guessing.
    /// </summary>
    public static string Describe(int hresult)
    {
        // X8 prints a negative int's two's-complement bits, so -2005270523 formats as 0x887A0005.
        string hex = $"0x{hresult:X8}";

        return KnownCodes.TryGetValue(hresult, out string? name)
            ? $"{hex} {name}"
            : hex;
    }

    /// <summary>The symbolic name for a code, or <c>null</c> when unknown.</summary>
    public static string? NameOf(int hresult) =>
        KnownCodes.TryGetValue(hresult, out string? name) ? name : null;

    /// <summary>
    /// True for the DXGI device-lost family.
    /// </summary>
    public static bool IsDeviceLost(int hresult) =>
        hresult is unchecked((int)0x887A0005)  // DXGI_ERROR_DEVICE_REMOVED
                or unchecked((int)0x887A0006)  // DXGI_ERROR_DRIVER_INTERNAL_ERROR
                or unchecked((int)0x887A0007); // DXGI_ERROR_DEVICE_RESET

    /// <summary>
    /// Describes an exception, leading with the HRESULT when it carries one, and
    /// appends the description of any inner exception.
    /// </summary>
    public static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // COM-style exceptions always show their code, even when it has no name. Other exceptions
        // show the code only when it is in the table, e.g. an ArgumentException gives
        // "ArgumentException: 0x80070057 E_INVALIDARG: message".
        string head = exception is ExternalException external
            ? $"{external.GetType().Name}: {Describe(external.ErrorCode)}: {external.Message}"
            : exception.HResult != 0 && NameOf(exception.HResult) is not null
                ? $"{exception.GetType().Name}: {Describe(exception.HResult)}: {exception.Message}"
                : $"{exception.GetType().Name}: {exception.Message}";

        // Recursion walks the whole InnerException chain, outermost first, joined by " <- ".
        return exception.InnerException is { } inner
            ? $"{head} <- {Describe(inner)}"
            : head;
    }
}
