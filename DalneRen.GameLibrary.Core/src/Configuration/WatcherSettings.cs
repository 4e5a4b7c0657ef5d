using System.Text.Json.Serialization;

namespace DalneRen.GameLibrary.Core.Configuration;

public sealed record WatcherSettings
{
    public TimeSpan SweepInterval { get; init; } = TimeSpan.FromMilliseconds(750);

    // A hand-edited value below the floor is clamped here rather than trusted.
    private static readonly TimeSpan MinimumSweepInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Only a floor applies: 20 ms runs as 100 ms, while 5 s is used unchanged.
    /// </summary>
    [JsonIgnore]
    public TimeSpan EffectiveSweepInterval =>
        SweepInterval < MinimumSweepInterval ? MinimumSweepInterval : SweepInterval;
}
