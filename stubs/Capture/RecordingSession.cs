// Stand-in for the capture library's recording session (Windows.Graphics.Capture frames
// encoded to H.264 by Media Foundation). While started it counts the frames the given rate
// would have delivered; Stop writes a small description of the run at the output path and
// reports a RecordingResult measured from that run and that file.
using System.Diagnostics;
using System.Globalization;
using DalneRen.GameLibrary.Core.Diagnostics;

namespace DalneRen.GameLibrary.Capture;

/// <summary>Why a recording ended.</summary>
public enum SessionEndReason
{
    /// <summary>The game's window went away.</summary>
    TargetClosed,

    UserStopped,
    UserStoppedAndDiscarded,

    /// <summary>The agent is exiting, or Windows is suspending or ending the session.</summary>
    Shutdown,
}

/// <summary>A finished recording and how it ended.</summary>
public sealed record SessionOutcome(RecordingResult Recording, long FramesFaulted, string TierName, SessionEndReason Reason);

public sealed class RecordingSession : IDisposable
{
    private const string LogCategory = "capture";

    private readonly nint _hwnd;
    private readonly string _processName;
    private readonly string _path;
    private readonly int _frameRate;
    private readonly int _bitrate;
    private readonly bool _fragmented;
    private readonly ILogger _logger;
    private readonly Stopwatch _clock = new();
    private int _stopping;

    public RecordingSession(nint hwnd, string? processName, string path, D3DDeviceFactory devices, int frameRate, int bitrate,
        bool fragmented = false, bool cbrRateControl = true, ILogger? logger = null, bool useHardwareEncoder = true)
    {
        ArgumentNullException.ThrowIfNull(devices);
        _hwnd = hwnd;
        _processName = processName ?? "(unknown)";
        _path = path;
        _frameRate = Math.Max(1, frameRate);
        _bitrate = bitrate;
        _fragmented = fragmented;
        _logger = logger ?? NullLogger.Instance;
        EncoderName = useHardwareEncoder ? "stand-in H.264 (hardware)" : "stand-in H.264 (software)";
    }

    public string EncoderName { get; }

    public bool IsStopping => Volatile.Read(ref _stopping) != 0;

    /// <summary>Raised once, on the stopping thread, after the file is written.</summary>
    public event Action<SessionOutcome>? Finished;

    /// <summary>Raised when a stop cannot finish (the real pipeline can hang in the encoder); never by the stand-in.</summary>
    public event Action<RecordingSession, string>? StopStalled;

    public void Start()
    {
        _clock.Start();
        _logger.Info(LogCategory, $"recording {_processName} (hwnd 0x{_hwnd:X}) at {_frameRate} fps to {Path.GetFileName(_path)}");
    }

    /// <summary>Ends the run and writes the file; a second call does nothing.</summary>
    public void Stop(SessionEndReason reason, string detail)
    {
        if (Interlocked.Exchange(ref _stopping, 1) != 0)
        {
            return;
        }

        _clock.Stop();
        var duration = _clock.Elapsed;
        var frames = (long)(duration.TotalSeconds * _frameRate);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, string.Create(CultureInfo.InvariantCulture,
            $"capture stand-in recording of {_processName}: {frames} frames at {_frameRate} fps, {_bitrate} bps, " +
            $"{(_fragmented ? "fragmented" : "plain")} container, {duration.TotalSeconds:F1}s, ended {reason} ({detail})\n"));

        var result = new RecordingResult(_path, duration, frames, 0, new FileInfo(_path).Length, EncoderName, Finalized: true);
        _logger.Info(LogCategory, $"stopped ({reason}: {detail}): {result}");
        Finished?.Invoke(new SessionOutcome(result, 0, "Background", reason));
    }

    public void Dispose() => _clock.Stop();
}
