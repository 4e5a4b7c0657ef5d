// Stand-in for the capture library's failure type: what the agent catches when a capture
// cannot start. The stand-in itself never throws it.
namespace DalneRen.GameLibrary.Capture;

public enum CaptureUnavailableReason
{
    /// <summary>The window renders outside the desktop (exclusive fullscreen).</summary>
    NoDisplayEnvironment,

    /// <summary>The window's content is protected from capture.</summary>
    ProtectedContent,

    UnsupportedByOs,
    DeviceRemoved,
}

public sealed class CaptureUnavailableException : Exception
{
    public CaptureUnavailableException(CaptureUnavailableReason reason, string message, bool isTransient = false)
        : base(message)
    {
        Reason = reason;
        IsTransient = isTransient;
    }

    public CaptureUnavailableReason Reason { get; }

    /// <summary>The target went away before capture started: nothing is wrong with the machine.</summary>
    public bool IsTransient { get; }
}
