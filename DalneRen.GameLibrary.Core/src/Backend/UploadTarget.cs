using System.Text.Json;

namespace DalneRen.GameLibrary.Core.Backend;

/// <summary>
/// A pre-signed URL for one object in named object storage.
///
/// <para>
/// The service holds no cloud credentials: it PUTs to this URL and discards it.
/// The signing parameters are deliberately NOT validated or parsed here.
/// </para>
/// </summary>
public sealed record UploadTarget(
    string Bucket,
    string Url,
    string ObjectKey,
    string ContentType,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// True when the URL is still valid with at least <paramref name="margin"/>
    /// to spare — callers should not start an upload against near-expiry URLs.
    /// </summary>
    public bool IsUsableAt(DateTimeOffset now, TimeSpan margin) =>
        ExpiresAt is null || ExpiresAt.Value > now + margin;
}
