/*
 * Decides whether a volume has room for a recording session by comparing free bytes with an
 * estimate: bitrate times an assumed duration, plus fixed headroom. ForPath resolves a path to its
 * volume root, reads free space through DriveInfo and hands the number to Evaluate. When there is
 * no root or anything throws, Unmeasurable logs a warning and returns a passing verdict with
 * FreeBytes set to -1, so a failed measurement does not block a session.
 */
namespace DalneRen.GameLibrary.Core.Diagnostics;

public sealed record DiskSpaceVerdict(
    bool HasEnough,
    long FreeBytes,
    long RequiredBytes,
    string Detail)
{
    public override string ToString()
    {
        // Sizes are divided by 1024³ and shown with one decimal, so 2,961,178,624 required bytes
        // print as 2.8 GB.
        double gb = 1024.0 * 1024 * 1024;
        return $"{(HasEnough ? "ok" : "INSUFFICIENT")}: {FreeBytes / gb:F1} GB free, {RequiredBytes / gb:F1} GB required — {Detail}";
    }
}

public static class DiskSpaceCheck
{
    public static readonly TimeSpan AssumedSessionDuration = TimeSpan.FromMinutes(30);

    public const long DefaultHeadroomBytes = 1L << 30;

    public static DiskSpaceVerdict Evaluate(
        long freeBytes,
        long bytesPerSecond,
        TimeSpan? assumedDuration = null,
        long headroomBytes = DefaultHeadroomBytes)
    {
        TimeSpan duration = assumedDuration ?? AssumedSessionDuration;
        long requiredBytes = (long)(bytesPerSecond * duration.TotalSeconds);
        // With 1,048,576 bytes per second over the default 1800 seconds, requiredBytes is
        // 1,887,436,800. Adding the default 1 GiB headroom makes needed 2,961,178,624, and the
        // verdict's RequiredBytes carries this sum, not the bare estimate.
        long needed = requiredBytes + headroomBytes;

        if (freeBytes >= needed)
        {
            return new DiskSpaceVerdict(
                true,
                freeBytes,
                needed,
                "enough room for a full session");
        }

        return new DiskSpaceVerdict(
            false,
            freeBytes,
            needed,
            $"a {duration.TotalMinutes:F0}-minute recording needs about {requiredBytes / 1024 / 1024} MB " +
            $"plus {headroomBytes / 1024 / 1024} MB headroom. Free up space and retry.");
    }

    public static DiskSpaceVerdict ForPath(
        string path,
        long bytesPerSecond,
        TimeSpan? assumedDuration = null,
        long headroomBytes = DefaultHeadroomBytes,
        ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            string full = Path.GetFullPath(path);
            string? root = Path.GetPathRoot(full);

            if (string.IsNullOrWhiteSpace(root))
            {
                return Unmeasurable(bytesPerSecond, assumedDuration, headroomBytes, "no volume root", logger);
            }

            DriveInfo drive = new(root);
            return Evaluate(drive.AvailableFreeSpace, bytesPerSecond, assumedDuration, headroomBytes);
        }
        catch (Exception exception)
        {
            return Unmeasurable(
                bytesPerSecond,
                assumedDuration,
                headroomBytes,
                exception.Message,
                logger);
        }
    }

    private static DiskSpaceVerdict Unmeasurable(
        long bytesPerSecond,
        TimeSpan? assumedDuration,
        long headroomBytes,
        string reason,
        ILogger? logger)
    {
        (logger ?? NullLogger.Instance).Warning("disk", "could not measure free space (" + reason + "); allowing the session to start");

        TimeSpan duration = assumedDuration ?? AssumedSessionDuration;
        long needed = (long)(bytesPerSecond * duration.TotalSeconds) + headroomBytes;

        // HasEnough is true so that a measurement failure lets the session start, and -1 marks
        // FreeBytes as unknown.
        return new DiskSpaceVerdict(true, -1, needed, "free space could not be measured; proceeding");
    }
}
