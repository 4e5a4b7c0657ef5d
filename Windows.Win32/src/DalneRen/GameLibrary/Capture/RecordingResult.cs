using System;
using System.IO;

namespace DalneRen.GameLibrary.Capture;

/// <summary>
/// Final outcome of an H.264 recording session, produced once the
/// output file has been written.
/// </summary>
/// <param name="FilePath">Absolute path to the .mp4 file that was written.</param>
/// <param name="Duration">Duration of the recorded clip (timeline length).</param>
/// <param name="FramesWritten">Total frames delivered to the sink writer.</param>
/// <param name="FramesDropped">Frames dropped before delivery.</param>
/// <param name="FileSizeBytes">On-disk file size after finalize.</param>
/// <param name="EncoderName">Name of the encoder that was used, or null if unknown.</param>
/// <param name="Finalized">True if the sink writer finalize succeeded.</param>
/// <param name="Width">Output width in pixels.</param>
/// <param name="Height">Output height in pixels.</param>
/// <param name="FinalizeHresult">HRESULT from Finalize, or null.</param>
public sealed record RecordingResult(
    string   FilePath,
    TimeSpan Duration,
    long     FramesWritten,
    long     FramesDropped,
    long     FileSizeBytes,
    string?  EncoderName,
    bool     Finalized,
    int      Width  = 0,
    int      Height = 0,
    int?     FinalizeHresult = null)
{
    /// <summary>Average delivered frames-per-second (FramesWritten / Duration.TotalSeconds). 0 if Duration is 0.</summary>
    public double AverageFps
    {
        get
        {
            double seconds = Duration.TotalSeconds;
            // Zero or negative durations report 0 instead of dividing by zero; for example, 600
            // frames over 10 s gives 60.0.
            return seconds > 0 ? FramesWritten / seconds : 0;
        }
    }

    /// <summary>Resolution as "WIDTHxHEIGHT" (e.g. "1920x1080"), or null if unknown.</summary>
    public string? Resolution =>
        Width > 0 && Height > 0
            ? $"{Width}x{Height}"
            : null;

    /// <summary>
    /// Human-readable summary suitable for logs:
    /// "replay-1700000000.mp4: 10.0s, 600 frames (60.0 fps avg), 0 dropped, 5.5 MB, encoder=NVENCH264.9d24dce8"
    /// </summary>
    public override string ToString()
    {
        // The double divisor keeps fractions that integer division would drop. MB here means
        // 1,048,576 bytes, so 5,767,168 bytes prints "5.5 MB".
        string size = $"{FileSizeBytes / (1024.0 * 1024.0):F1} MB";
        // Resolution is null unless both dimensions are positive, so the default 0x0 leaves this
        // segment out entirely.
        string res = Resolution is null ? string.Empty : $", {Resolution}";
        // Numbers format with the current culture, so the decimal separator can differ between
        // machines. The finalize warning comes last and appears only when Finalized is false.
        return $"{Path.GetFileName(FilePath)}: {Duration.TotalSeconds:F1}s, {FramesWritten} frames " +
               $"({AverageFps:F1} fps avg), {FramesDropped} dropped, {size}, " +
               $"encoder={EncoderName ?? "unknown"}{res}{(Finalized ? "" : ", NOT FINALIZED")}";
    }
}
