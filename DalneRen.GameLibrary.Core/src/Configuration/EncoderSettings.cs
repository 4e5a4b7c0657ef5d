/*
 * Holds encoder options with defaults. The properties keep whatever value is set, and the limits
 * apply only when a caller passes a value through the static clamp helpers.
 */
using System.Text.Json.Serialization;

namespace DalneRen.GameLibrary.Core.Configuration;

public sealed record EncoderSettings
{
    public const int MinFrameRate = 1;
    public const int MaxFrameRate = 120;

    public int TargetFrameRate { get; init; } = 30;
    public const int MinBitrate = 100_000;
    public const int MaxBitrate = 50_000_000;

    public int BitrateBitsPerSecond { get; init; } = 2_000_000;
    public int MaxWidth { get; init; } = 1920;
    public int MaxHeight { get; init; } = 1080;
    public TimeSpan MinimumSessionDuration { get; init; } = TimeSpan.FromSeconds(5);

    public bool? UseHardwareEncoder { get; init; }

    public bool? UseFragmentedMp4 { get; init; }

    public bool UseCbrRateControl { get; init; } = true;

    public bool SelfTestMatrix { get; init; }

    /// <summary>
    /// Both bounds are inclusive: a frame rate of 0 becomes 1 and 240 becomes 120, while a bitrate
    /// of 60_000_000 becomes 50_000_000.
    /// </summary>
    public static int ClampFrameRate(int value) => Math.Clamp(value, MinFrameRate, MaxFrameRate);
    public static int ClampBitrate(int value) => Math.Clamp(value, MinBitrate, MaxBitrate);
}
