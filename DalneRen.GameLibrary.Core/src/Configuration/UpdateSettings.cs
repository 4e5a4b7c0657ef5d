/*
 * Holds update-check options. The raw values serialize as set, while the JsonIgnore Effective
 * properties give callers clamped values computed on each read.
 */
using System.Text.Json.Serialization;

namespace DalneRen.GameLibrary.Core.Configuration;

public sealed record UpdateSettings
{
    public bool Enabled { get; init; } = true;

    public TimeSpan CheckInterval { get; init; } = TimeSpan.FromHours(6);

    public TimeSpan InitialDelay { get; init; } = TimeSpan.FromMinutes(5);

    public int MaxAttemptsPerVersion { get; init; } = 2;

    /// <summary>
    /// For example, a 5-minute CheckInterval yields 15 minutes and a 30-day one yields 7 days.
    /// </summary>
    [JsonIgnore]
    public TimeSpan EffectiveCheckInterval => Clamp(CheckInterval, TimeSpan.FromMinutes(15), TimeSpan.FromDays(7));

    [JsonIgnore]
    public TimeSpan EffectiveInitialDelay => Clamp(InitialDelay, TimeSpan.FromSeconds(30), TimeSpan.FromHours(1));

    /// <summary>
    /// A MaxAttemptsPerVersion of 0 yields 1, and 9 yields 5.
    /// </summary>
    [JsonIgnore]
    public int EffectiveMaxAttemptsPerVersion => Math.Clamp(MaxAttemptsPerVersion, 1, 5);

    /// <summary>
    /// Bounds are inclusive, so a value exactly at min or max comes back unchanged.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
