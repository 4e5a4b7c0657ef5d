using System.Text.Json.Serialization;
using DalneRen.GameLibrary.Core.Targeting;

namespace DalneRen.GameLibrary.Core.Configuration;

/// <summary>
/// The whole user-facing state DalneRen.GameLibrary keeps on the device -
/// everything is nullable / defaulted so a partially-configured install is
/// expected rather than an error. It combines what the backend resolves
/// (<c>appId</c> + <c>appDetails</c> from <c>GET /api/v1/game-library/apps/{appId}</c>), what the user
/// configures manually (<c>manualTarget</c>), the recording/upload settings, the profile's
/// work email, and the backend connection and update settings (<see cref="Backend"/>,
/// <see cref="Update"/>).
/// A manual target takes precedence over the
/// resolved <c>appId</c> when both are present; the effective target is
/// whatever <see cref="Target"/> picks.
/// </summary>
public sealed partial record AppConfig
{
    /// <summary>
    /// The current <c>config.json</c> schema. Bump alongside a migration in
    /// <see cref="ConfigStore.Load"/> whenever the shape changes.
    /// </summary>
    public static int CurrentSchemaVersion => 2;

    /// <summary>
    /// Defaults to the current schema, so a config built in code starts at version 2.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The resolved backend app id, or null before the first resolve (or after a failed one).</summary>
    public int? AppId { get; init; }

    /// <summary>The cached resolve response - never a substitute for <see cref="ManualTarget"/>.</summary>
    public CachedAppDetails? AppDetails { get; init; }

    public string? WorkEmail { get; init; }

    /// <summary>
    /// An Easy-mode override for games the backend can't identify (raw stores, Lutris,
    /// Flatpak, ...). When <see cref="ManualTargetOverride.Enabled"/> and usable, it wins
    /// over <see cref="AppDetails"/>' target.
    /// </summary>
    public ManualTargetOverride? ManualTarget { get; init; }

    /// <summary>
    /// Each settings group defaults to a fresh instance, so none is null on a newly created config.
    /// </summary>
    public EncoderSettings Encoder { get; init; } = new();
    public UploadSettings Upload { get; init; } = new();
    public WatcherSettings Watcher { get; init; } = new();
    public BackendSettings Backend { get; init; } = new();
    public UpdateSettings Update { get; init; } = new();

    /// <summary>
    /// When true (the default), recording an app that's already running right now should
    /// treat its process as already started - re-baselining a log the game wrote during a
    /// previous run rather than dropping those events.
    /// </summary>
    public bool AdoptRunningTarget { get; init; } = true;

    /// <summary>
    /// When true, keep the local .mp4 after its coverage entry is ingested into the
    /// uploader's durable queue.
    /// </summary>
    public bool KeepLocalCopies { get; init; }

    /// <summary>
    /// Both conditions are needed: a disabled override, or one with a blank process name, falls
    /// back to the resolved details everywhere below. EffectiveAppId also falls back to the
    /// resolved AppId when an active override carries no AppId of its own.
    /// </summary>
    [JsonIgnore]
    public bool IsUsingManualTarget => ManualTarget is { Enabled: true, IsUsable: true };

    /// <summary>
    /// The effective target DalneRen.GameLibrary is configured to record, or null when nothing usable
    /// is configured. A usable manual target wins over a resolved <c>appDetails.target</c>.
    /// </summary>
    [JsonIgnore]
    public TargetCriteria? Target
    {
        get
        {
            // ToCriteria is only reached after IsUsingManualTarget has confirmed the override is
            // usable.
            if (IsUsingManualTarget) return ManualTarget!.ToCriteria();
            var target = AppDetails?.Target;
            // A resolved target that is not strong counts as no target, so IsConfigured stays
            // false instead of recording on weak criteria.
            return target is { IsStrong: true } ? target : null;
        }
    }

    /// <summary>True when a usable target is present - recording can be enabled. Uploads additionally need the backend connection, see <see cref="CanUpload"/>.</summary>
    [JsonIgnore]
    public bool IsConfigured => Target is not null;

    /// <summary>True when an effective appId is set, so recordings can be reported and uploaded.</summary>
    [JsonIgnore]
    public bool CanUpload => EffectiveAppId is not null;

    /// <summary>The effective backend app id: the manual target's id if using one, else the resolved <c>appId</c>.</summary>
    [JsonIgnore]
    public int? EffectiveAppId => IsUsingManualTarget && ManualTarget!.AppId is { } manualAppId
        ? manualAppId
        : AppId;

    /// <summary>
    /// The canonical game name for this configuration: the manual override's
    /// <see cref="ManualTargetOverride.GameName"/> when one is in use and set, else the
    /// resolved <see cref="CachedAppDetails.GameName"/>. Null before either is available.
    /// Display only - not used to recognise a recording, which is what <see cref="Target"/> is for.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveGameName =>
        IsUsingManualTarget && !string.IsNullOrEmpty(ManualTarget!.GameName)
            ? ManualTarget.GameName
            : AppDetails?.GameName;

    /// <summary>
    /// The resolved developer's canonical backend username, or null when there's no
    /// resolved app or the cached details are for an app this device is no longer
    /// targeting (a manual override in effect, or the backend since reassigned the
    /// process). Display only.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveDeveloperName => DetailsDescribeTheReportedApp ? AppDetails!.DeveloperName : null;

    /// <summary>
    /// The resolved stable game id - see <see cref="CachedAppDetails.GameId"/> - or null when
    /// there's no resolved app or the cached details aren't for the reported app.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveGameId => DetailsDescribeTheReportedApp ? AppDetails!.GameId : null;

    /// <summary>
    /// The resolved <c>appDetails</c> are for the same app the current effective target
    /// points at - false while a manual override with a different app id is in use, or
    /// once the backend reassigns the reported process to a different app than the one cached.
    /// </summary>
    [JsonIgnore]
    private bool DetailsDescribeTheReportedApp => AppDetails is not null && AppDetails.AppId == EffectiveAppId;

    /// <summary>
    /// The effective recording frame rate: the resolved <c>appDetails.fps</c> when there is
    /// one, else the configured local default - clamped to a sane
    /// range either way (see <see cref="EncoderSettings.ClampFrameRate"/>).
    /// </summary>
    [JsonIgnore]
    public int EffectiveFrameRate => EncoderSettings.ClampFrameRate(AppDetails?.Fps ?? Encoder.TargetFrameRate);

    /// <summary>
    /// Human-readable source for <see cref="EffectiveFrameRate"/>, e.g. <c>"60 fps (from
    /// appId 123, clamped from 500)"</c> - surfaced in the dashboard so the configured value
    /// and any clamping are explainable at a glance.
    /// </summary>
    public string DescribeFrameRate()
    {
        // The resolved fps wins whenever present, including while a manual override is in use.
        // Example: Fps 500 for appId 123 reads "N fps (from appId 123, clamped from 500)", where N
        // is what ClampFrameRate returns for 500.
        var (value, source) = AppDetails?.Fps is { } resolved
            ? (resolved, $"appId {AppDetails.AppId}")
            : (Encoder.TargetFrameRate, "local config");
        // The comparison is against the unclamped source value, so the clamp note appears only
        // when clamping actually changed it.
        var effective = EffectiveFrameRate;
        return effective != value
            ? $"{effective} fps (from {source}, clamped from {value})"
            : $"{effective} fps (from {source})";
    }

    /// <summary>
    /// The effective recording bitrate (bits per second): the resolved
    /// <c>appDetails.bitrate</c> when there is one, else the configured local default -
    /// clamped to a sane range (see <see cref="EncoderSettings.ClampBitrate"/>).
    /// </summary>
    [JsonIgnore]
    public int EffectiveBitrate => EncoderSettings.ClampBitrate(AppDetails?.Bitrate ?? Encoder.BitrateBitsPerSecond);

    /// <summary>
    /// Human-readable source for <see cref="EffectiveBitrate"/>, e.g.
    /// <c>"10000000 bps (from appId 123, clamped from 999999999)"</c>.
    /// </summary>
    public string DescribeBitrate()
    {
        // Same precedence as DescribeFrameRate: the resolved Bitrate, in bits per second, wins
        // over the local default.
        var (value, source) = AppDetails?.Bitrate is { } resolved
            ? (resolved, $"appId {AppDetails.AppId}")
            : (Encoder.BitrateBitsPerSecond, "local config");
        var effective = EffectiveBitrate;
        return effective != value
            ? $"{effective} bps (from {source}, clamped from {value})"
            : $"{effective} bps (from {source})";
    }

    /// <summary>The estimated encoded video size in bytes per second = <see cref="EffectiveBitrate"/>/8.</summary>
    [JsonIgnore]
    public long EstimatedBytesPerSecond => EffectiveBitrate / 8;

    /// <summary>
    /// Human-readable summary of the effective target and which source won, for
    /// diagnostics/UI - e.g. <c>"appId=123 ..."</c> or <c>"MANUAL OVERRIDE ...
    /// (appId=none, local recording only)"</c>.
    /// </summary>
    public string DescribeTarget()
    {
        // Here EffectiveAppId can still come from the resolved AppId, so "none" appears only when
        // neither source supplies one.
        if (IsUsingManualTarget && Target is not null)
            return $"MANUAL OVERRIDE {Target} (appId={EffectiveAppId?.ToString() ?? "none, local recording only"})";
        if (Target is not null)
            return $"appId={AppId} {Target}";
        return "not configured";
    }
}

/// <summary>
/// A user-configured target for games the backend can't identify: it forces a
/// <see cref="TargetCriteria"/> built from a process name and an optional window-title
/// pattern, optionally tagged with a backend app id and a display name.
/// </summary>
public sealed record ManualTargetOverride(
    string ProcessName,
    string? WindowTitlePattern = null,
    int? AppId = null,
    string? GameName = null,
    bool Enabled = true)
{
    /// <summary>
    /// A whitespace-only process name makes the override unusable, so IsUsingManualTarget ignores
    /// it even when Enabled is true.
    /// </summary>
    [JsonIgnore]
    public bool IsUsable => !string.IsNullOrWhiteSpace(ProcessName);

    /// <summary>
    /// Not gated on IsUsable; AppConfig.Target checks that before calling it.
    /// </summary>
    public TargetCriteria ToCriteria() => new(ProcessName, WindowTitlePattern);
}

/// <summary>
/// A snapshot of the backend's <c>GET /api/v1/game-library/apps/{appId}</c> response, trimmed to just
/// what the recorder uses. <see cref="GameName"/> is the canonical backend name, surfaced
/// in the dashboard.
/// <see cref="Fps"/> and <see cref="Bitrate"/> are optional per-game encoder defaults the
/// backend returns alongside the target - effective recording settings
/// prefer them over the local <see cref="EncoderSettings"/> defaults, subject to the same
/// clamping - see <see cref="AppConfig.EffectiveFrameRate"/>/<see cref="AppConfig.EffectiveBitrate"/>.
/// </summary>
public sealed record CachedAppDetails(
    int AppId,
    string? GameName,
    string? DeveloperName,
    string? GameId,
    TargetCriteria Target,
    string? LauncherProcessName = null,
    int? Fps = null,
    int? Bitrate = null,
    DateTimeOffset FetchedAt = default);
