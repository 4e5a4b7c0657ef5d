using System.Text.Json.Serialization;
using DalneRen.GameLibrary.Core.Backend;
using DalneRen.GameLibrary.Core.Diagnostics;

namespace DalneRen.GameLibrary.Core.Upload;

/// <summary>
/// One recording in the <see cref="UploadQueue"/>, as its JSON sidecar stores it: the file,
/// the figures the backend is told when the session ends, the catalogue identity the session
/// is (re)created with, and how far the upload has got. Every step of a drain returns an
/// updated copy, which the queue persists, so a restart resumes where the last run stopped.
/// </summary>
public sealed record QueuedRecording
{
    /// <summary>
    /// Strings default to empty, so a sidecar that lacks them still deserializes to non-null
    /// values.
    /// </summary>
    public string ProvisionalId { get; init; } = string.Empty;

    public string FilePath { get; init; } = string.Empty;

    public DateTimeOffset RecordedAt { get; init; }

    // ----- the recording -----------------------------------------------------

    public TimeSpan Duration { get; init; }

    public long FramesWritten { get; init; }

    public long FramesDropped { get; init; }

    public long FramesFaulted { get; init; }

    public long FileSizeBytes { get; init; }

    public string? Encoder { get; init; }

    public string? CaptureTier { get; init; }

    public string? CaptureResolution { get; init; }

    /// <summary>Why the recording ended, as the capture layer named it.</summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Whether the container was closed with a complete index. A file that was not is held:
    /// nothing can vouch that it plays.
    /// </summary>
    public bool Finalized { get; init; } = true;

    /// <summary>The tester stopped it with "Stop &amp; discard": kept, but uploaded only when asked.</summary>
    public bool Declined { get; init; }

    // ----- what the session is reported against -------------------------------

    public int? AppId { get; init; }

    public string? GameName { get; init; }

    public string? DeveloperName { get; init; }

    public string? GameId { get; init; }

    public string? AppVersion { get; init; }

    public string? Email { get; init; }

    public string? AgentVersion { get; init; }

    public int TargetFrameRate { get; init; }

    public int BitrateBitsPerSecond { get; init; }

    // ----- upload progress ----------------------------------------------------

    /// <summary>The backend session, opened while recording or by the drain.</summary>
    public string? SessionId { get; init; }

    /// <summary>The pre-signed PUT the backend issued when the session ended.</summary>
    public UploadTarget? UploadTarget { get; init; }

    /// <summary>Why the backend will issue no (further) upload link for this session, or null.</summary>
    public string? UploadBlockedReason { get; init; }

    public int Attempts { get; init; }

    public DateTimeOffset? LastAttemptAt { get; init; }

    public string? LastError { get; init; }

    // ----- rules --------------------------------------------------------------

    [JsonIgnore]
    public bool FileExists => !string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath);

    /// <summary>Without an appId there is nothing to report the recording against.</summary>
    [JsonIgnore]
    public bool CanReportToBackend => AppId is not null;

    /// <summary>
    /// A blank or whitespace-only id counts as no session.
    /// </summary>
    [JsonIgnore]
    public bool HasSessionId => !string.IsNullOrWhiteSpace(SessionId);

    /// <summary>
    /// Blocking depends only on a non-blank reason. Clearing the reason lifts the block.
    /// </summary>
    [JsonIgnore]
    public bool IsUploadBlocked => !string.IsNullOrWhiteSpace(UploadBlockedReason);

    /// <summary>
    /// Whether an automatic drain may upload it: a declined or unplayable recording waits for
    /// a manual drain.
    /// </summary>
    [JsonIgnore]
    public bool IsEligibleForAutomaticUpload => Finalized && !Declined;

    /// <summary>A link is held that does not lapse within <paramref name="margin"/> of <paramref name="now"/>.</summary>
    public bool HasUsableUploadTarget(DateTimeOffset now, TimeSpan margin) =>
        UploadTarget is { } target
        && !string.IsNullOrWhiteSpace(target.Url)
        && target.IsUsableAt(now, margin);

    public string DescribeSize() => ByteSize.Spaced(FileSizeBytes);

    /// <summary>
    /// A null AppId or SessionId prints as "none", and the duration shows one decimal: 12.34 s
    /// prints as 12.3s.
    /// </summary>
    public override string ToString() =>
        $"{ProvisionalId} ({DescribeSize()}, {Duration.TotalSeconds:F1}s, appId {AppId?.ToString() ?? "none"}, " +
        $"session {SessionId ?? "none"}, {Attempts} attempt(s))";
}
