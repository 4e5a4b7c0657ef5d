using DalneRen.GameLibrary.Core.Configuration;
using DalneRen.GameLibrary.Core.Upload;

namespace DalneRen.GameLibrary.Core.Backend;

/// <summary>
/// Builds <see cref="SessionStartInfo"/> for a new recording and for a
/// queued one, from the resolved configuration or the queued item.
/// </summary>
public static class SessionStartInfoFactory
{
    /// <summary>
    /// <c>null</c> when <paramref name="config"/> has no effective appId.
    /// </summary>
    public static SessionStartInfo? ForNewRecording(
        AppConfig config,
        DeviceInfo device,
        string networkType,
        string? agentVersion,
        string? appVersion)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(device);

        // A missing appId yields null rather than an exception, so callers must check the result.
        if (config.EffectiveAppId is not { } appId)
        {
            return null;
        }

        // Unlike the queued path, a new recording passes no capture resolution; agent and app
        // versions come from the caller, the rest from the effective configuration.
        return new SessionStartInfo(
            appId,
            device,
            config.EffectiveGameName,
            networkType,
            config.EffectiveFrameRate,
            config.EffectiveBitrate,
            CaptureResolution: null,
            AgentVersion: agentVersion,
            Email: config.WorkEmail,
            DeveloperName: config.EffectiveDeveloperName,
            GameId: config.EffectiveGameId,
            AppVersion: appVersion);
    }

    /// <summary>
    /// Rebuilds the <see cref="SessionStartInfo"/> a queued recording was
    /// started with, from its stored catalogue identity. <c>null</c> when the
    /// queued item has no appId.
    /// </summary>
    public static SessionStartInfo? ForQueuedRecording(QueuedRecording item, DeviceInfo device, string networkType)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(device);

        if (item.AppId is not { } appId)
        {
            return null;
        }

        // Arguments are positional, so they depend on SessionStartInfo's parameter order;
        // reordering that record could silently swap same-typed strings.
        return new SessionStartInfo(
            appId,
            device,
            item.GameName,
            networkType,
            item.TargetFrameRate,
            item.BitrateBitsPerSecond,
            item.CaptureResolution,
            item.AgentVersion,
            item.Email,
            item.DeveloperName,
            item.GameId,
            item.AppVersion);
    }
}
