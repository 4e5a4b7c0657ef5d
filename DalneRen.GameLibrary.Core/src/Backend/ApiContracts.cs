/*
 * Immutable records hold the data for starting a session, its creation reply, upload confirmation,
 * end statistics and agent updates. ApiJson keeps one shared JsonSerializerOptions instance for
 * turning such data into JSON and back.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalneRen.GameLibrary.Core.Backend;

/// <summary>
/// Only AppId and Device are required. The optional strings default to null and the optional
/// numbers to zero.
/// </summary>
public sealed record SessionStartInfo(
    int AppId,
    DeviceInfo Device,
    string? GameName = null,
    string? NetworkType = null,
    int TargetFrameRate = 0,
    int BitrateBitsPerSecond = 0,
    string? CaptureResolution = null,
    string? AgentVersion = null,
    string? Email = null,
    string? DeveloperName = null,
    string? GameId = null,
    string? AppVersion = null);

public sealed record SessionCreated(
    string SessionId,
    int? AppId = null,
    string? Status = null,
    DateTimeOffset? CreatedAt = null,
    string? RequestId = null);

public sealed record UploadConfirmation(
    string SessionId,
    string Status,
    DateTimeOffset? UpdatedAt);

public sealed record SessionEndInfo(
    TimeSpan Duration,
    long FramesWritten,
    long FramesDropped,
    long FramesFaulted,
    long FileSizeBytes,
    string Encoder,
    string CaptureTier,
    string Reason,
    string? CaptureResolution = null);

public sealed record AgentUpdate(
    string LatestVersion,
    string? DownloadUrl = null,
    string? Sha256 = null)
{
    /// <summary>
    /// Prints only the version, so DownloadUrl and Sha256 stay out of the text; a null
    /// LatestVersion reads "latest none".
    /// </summary>
    public override string ToString() => $"latest {LatestVersion ?? "none"}";
}

internal static class ApiJson
{
    /// <summary>
    /// Names are written in camelCase, so SessionId becomes sessionId, and are read in any letter
    /// case. Null properties are left out when writing, but zero numbers such as TargetFrameRate
    /// are still written.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
