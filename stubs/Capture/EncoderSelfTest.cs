// Stand-in for the capture library's encoder self-test. The real one encodes test frames with
// each encoder variant and checks the MP4 closes; the stand-in runs one short stand-in
// recording into the folder and reports whether it produced a file.
using DalneRen.GameLibrary.Core.Diagnostics;

namespace DalneRen.GameLibrary.Capture;

public static class EncoderSelfTest
{
    private static readonly TimeSpan RunLength = TimeSpan.FromMilliseconds(250);

    public sealed record VariantRun(string Variant, int Passes, int Runs, long FileSizeBytes, string EncoderName);

    public sealed record Result(bool CanProducePlayableFile, VariantRun? WorkingVariant, bool LooksLikeNoUsableEncoder, bool CouldNotRun, string Detail)
    {
        public override string ToString() => "encoder self-test: " + Detail;
    }

    public static Result Run(D3DDeviceFactory devices, string directory, int frameRate, int bitrate, ILogger logger,
        bool preferMatrixConversion = false, bool preferFragmentedContainer = false, bool preferCbrRateControl = true)
    {
        var path = Path.Combine(directory, $"selftest-{Guid.NewGuid():N}.mp4");
        RecordingResult? written = null;
        using var session = new RecordingSession(0, "self-test", path, devices, frameRate, bitrate,
            preferFragmentedContainer, preferCbrRateControl, logger);
        session.Finished += outcome => written = outcome.Recording;
        session.Start();
        Thread.Sleep(RunLength);
        session.Stop(SessionEndReason.UserStopped, "self-test finished");

        var size = File.Exists(path) ? new FileInfo(path).Length : 0;
        Guarded.Cleanup(logger, "capture", "delete the self-test file", () => File.Delete(path));

        var playable = written is { Finalized: true } && size > 0;
        return new Result(playable, null, LooksLikeNoUsableEncoder: false, CouldNotRun: written is null,
            $"{(playable ? "closed" : "could NOT close")} a {size}-byte file with {session.EncoderName} (capture stand-in)");
    }
}
