using System.Text.Json.Serialization;

namespace DalneRen.GameLibrary.Core.Configuration;

public sealed record UploadSettings
{
    // Headroom added to a pre-signed URL's expiry before the worker commits to starting
    // a backend-URL upload, so the URL can't lapse mid-transfer.
    public TimeSpan UrlExpiryMargin { get; init; } = TimeSpan.FromMinutes(5);

    // A transfer is abandoned once no bytes move for this long.
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromMinutes(2);

    // Hard ceiling on any single upload run, regardless of progress.
    public TimeSpan MaxUploadDuration { get; init; } = TimeSpan.FromHours(6);

    [JsonIgnore]
    public TimeSpan EffectiveStallTimeout => Clamp(StallTimeout, TimeSpan.FromSeconds(30), TimeSpan.FromHours(1));

    [JsonIgnore]
    public TimeSpan EffectiveMaxUploadDuration => Clamp(MaxUploadDuration, TimeSpan.FromMinutes(30), TimeSpan.FromDays(1));

    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
