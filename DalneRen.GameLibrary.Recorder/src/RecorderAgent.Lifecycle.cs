/*
 * Runs the agent's background work: a poll loop that refreshes the selected app's cached details
 * from the backend and checks for an update, applying a ready one only once the agent is idle; the
 * startup environment probe, followed by an encoder self-test; and the path that resolves and
 * saves a new AppId. Network calls and tests run off the dispatcher, while every write to Config,
 * Probe and the warning fields happens on it, so these methods share state with the rest of the
 * class without locks. The probe must finish before the self-test, which runs only when capture is
 * possible. The queue and upload properties here are read by the window and by
 * LogQueueComposition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DalneRen.GameLibrary.Capture;
using DalneRen.GameLibrary.Core.Backend;
using DalneRen.GameLibrary.Core.Configuration;
using DalneRen.GameLibrary.Core.Diagnostics;
using DalneRen.GameLibrary.Core.Sessions;
using DalneRen.GameLibrary.Core.Targeting;
using DalneRen.GameLibrary.Core.Update;
using DalneRen.GameLibrary.Core.Upload;
using DalneRen.GameLibrary.Recorder.Localization;
using D3DDeviceFactory = DalneRen.GameLibrary.Capture.D3DDeviceFactory;
using EncoderSelfTest = DalneRen.GameLibrary.Capture.EncoderSelfTest;
using EnvironmentProbeResult = DalneRen.GameLibrary.Capture.EnvironmentProbeResult;
using RecordingSession = DalneRen.GameLibrary.Capture.RecordingSession;
using SessionOutcome = DalneRen.GameLibrary.Capture.SessionOutcome;

namespace DalneRen.GameLibrary.Recorder;

internal sealed partial class RecorderAgent
{
    /// <summary>
    /// Each pass refreshes the app details, checks for an update and then waits the check interval.
    /// Cancelling _shutdown ends the loop through OperationCanceledException; any other exception
    /// is logged and ends the loop, and nothing in this method starts it again.
    /// </summary>
    private async Task RunBackendPollLoopAsync()
    {
        try
        {
            // The first check waits for the configured initial delay.
            await Task.Delay(Config.Update.EffectiveInitialDelay, _shutdown.Token).ConfigureAwait(false);

            while (!_shutdown.IsCancellationRequested)
            {
                // A failed refresh only logs and returns, so the update check still runs in the
                // same pass.
                await RefreshAppDetailsAsync().ConfigureAwait(false);

                UpdateReadiness readiness = await _updater.CheckAsync(_shutdown.Token).ConfigureAwait(false);

                if (readiness.Ready)
                {
                    // This can hold the pass for up to MaxIdleWait plus one recheck interval
                    // before the normal check interval even starts.
                    await ApplyWhenIdleAsync(readiness).ConfigureAwait(false);
                }

                await Task.Delay(Config.Update.EffectiveCheckInterval, _shutdown.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown.
        }
        catch (Exception ex)
        {
            _logger.Error(LogCategory, "the backend poll loop stopped unexpectedly", ex);
        }
    }

    /// <summary>
    /// Fetches through the shared _api, so it follows whatever host RePointApiClient last set. With
    /// no AppId saved it does nothing.
    /// </summary>
    private async Task RefreshAppDetailsAsync()
    {
        if (Config.AppId is not { } appId)
        {
            return;
        }

        ApiResult<AppDetails> result = await _api.GetAppDetailsAsync(appId, _shutdown.Token).ConfigureAwait(false);

        // On failure the cached details stay as they were, and the next pass tries again.
        if (!result.Success)
        {
            _logger.Debug(LogCategory, $"could not refresh appId {appId}: {result.Error}");
            return;
        }

        // The comparison and the save both happen on the UI thread, where Config is written.
        await _dispatcher.InvokeAsync(() => AdoptRefreshedDetails(result.Value));
    }

    /// <summary>
    /// Adopts the refreshed entry — on the UI thread, where <see cref="Config"/> is written.
    /// </summary>
    /// <remarks>
    /// Only a change of the Windows target re-applies the configuration; the other fields are
    /// saved and take effect from the next recording.
    /// </remarks>
    private void AdoptRefreshedDetails(AppDetails details)
    {
        // Adopted only if the tester still has this app selected.
        if (_disposed || Config.AppId != details.AppId)
        {
            return;
        }

        // Null when nothing is cached yet. Every lifted comparison below then differs from the
        // non-null target, so the first refresh always counts as a target change and re-applies
        // the configuration.
        CachedAppDetails? previous = Config.AppDetails;

        // Same empty criteria as ConfigureAsync builds, so an app that still has no Windows target
        // compares equal from one refresh to the next.
        var target = details.WindowsTarget?.ToCriteria()
            ?? new TargetCriteria(ProcessName: null, TitlePattern: null);

        // The launcher process name counts as part of the target, so a change to it alone also
        // re-applies the configuration.
        bool targetChanged =
            previous?.Target != target
            || previous?.LauncherProcessName != details.WindowsTarget?.LauncherProcessName;
        bool otherDetailsChanged =
            previous?.Fps != details.Fps
            || previous?.Bitrate != details.Bitrate
            || previous?.GameName != details.GameName
            || previous?.DeveloperName != details.DeveloperName
            || previous?.GameId != details.GameId;
        bool changed = targetChanged || otherDetailsChanged;

        if (!changed)
        {
            return;
        }

        // The record copy is only a candidate; Config is not replaced until the save succeeds.
        AppConfig updated = Config with
        {
            AppDetails = new CachedAppDetails(
                details.AppId, details.GameName, details.DeveloperName,
                details.GameId, target, details.WindowsTarget?.LauncherProcessName,
                details.Fps, details.Bitrate,
                DateTimeOffset.UtcNow),
        };

        // A failed save leaves Config and the window unchanged. The comparison still differs, so
        // the next poll retries.
        if (!_store.Save(updated))
        {
            return;
        }

        // Captured before Config is replaced. If the effective rate goes from 30 to 60, one line
        // is logged; a running session keeps the values it was built with.
        int frameRate = Config.EffectiveFrameRate;
        int bitrate = Config.EffectiveBitrate;
        Config = updated;

        if (Config.EffectiveFrameRate != frameRate)
        {
            _logger.Info(LogCategory, $"appId {details.AppId} changed the capture rate to {Config.DescribeFrameRate()}; " +
                                      "it applies from the next recording");
        }

        if (Config.EffectiveBitrate != bitrate)
        {
            _logger.Info(LogCategory, $"appId {details.AppId} changed the bitrate to {Config.DescribeBitrate()}; " +
                                      "it applies from the next recording");
        }

        if (targetChanged)
        {
            _logger.Info(LogCategory, $"appId {details.AppId} changed its Windows target to {target}");
            // With a recording alive, ApplyConfiguration only marks the change as pending and
            // stops the watcher.
            ApplyConfiguration();
        }

        Raise();
    }

    /// <summary>
    /// Applies a ready update once the agent is idle, without blocking recording.
    /// </summary>
    /// <remarks>
    /// Re-checks at an interval, up to <see cref="MaxIdleWait"/>; after that it gives up until the
    /// next check and the verified installer is kept.
    /// </remarks>
    private async Task ApplyWhenIdleAsync(UpdateReadiness readiness)
    {
        // Counts only the nominal delays. With a 1-minute recheck and a 30-minute limit, idleness
        // is checked at 0, 1, … 30 minutes, which is 31 checks, before giving up.
        TimeSpan waited = TimeSpan.Zero;

        while (!_shutdown.IsCancellationRequested)
        {
            // IsIdleForUpdate is read on the UI thread like every other state this class owns.
            if (await _dispatcher.InvokeAsync(() => IsIdleForUpdate))
            {
                // Applied on the dispatcher, so no recording can start between the idle check and
                // the apply.
                await _dispatcher.InvokeAsync(() => ApplyUpdate(readiness));
                return;
            }

            if (waited >= MaxIdleWait)
            {
                _logger.Info(LogCategory,
                    $"update {readiness.Version} could not be applied within {MaxIdleWait.TotalMinutes:N0} minutes " +
                    "because the agent stayed busy; giving up until the next check rather than parking the " +
                    "poll loop here. The verified installer is kept.");
                return;
            }

            _logger.Debug(LogCategory,
                $"update {readiness.Version} is ready but the agent is busy; " +
                $"re-checking in {IdleRecheckInterval.TotalSeconds:N0}s");

            // Cancellation throws here and leaves through the poll loop's catch.
            await Task.Delay(IdleRecheckInterval, _shutdown.Token).ConfigureAwait(false);
            waited += IdleRecheckInterval;
        }
    }

    /// <summary>
    /// These counters have private setters, so only this class changes them. LogQueueComposition
    /// compares them with its last logged values.
    /// </summary>
    internal int QueueCount { get; private set; }

    internal long QueueBytes { get; private set; }

    internal int ParkedCount { get; private set; }

    internal int UploadBlockedCount { get; private set; }

    internal int HeldCount { get; private set; }

    internal int DeclinedCount { get; private set; }

    internal int UnplayableCount { get; private set; }

    /// <summary>
    /// Null when no upload error is set.
    /// </summary>
    internal string? UploadError => _uploadError?.ToString();

    internal double? UploadFraction { get; private set; }

    /// <summary>
    /// These expose the drain fields that RePointApiClient and IsIdleForUpdate also read.
    /// </summary>
    internal bool IsDraining => _draining;

    internal int UploadPosition => _uploadPosition;

    internal int UploadTotal => _uploadTotal;

    internal long UploadBytes => _uploadBytes;

    internal DateTimeOffset? LastUploadCompletedAt { get; private set; }

    /// <summary>
    /// Until the probe finishes, Probe is null, so the adapter description is null and video memory
    /// is 0. The uploader and the session report call this delegate each time they need it.
    /// </summary>
    private DeviceInfo DescribeDevice() =>
        WindowsDeviceProbe.Describe(DeviceIdentifier, Probe?.AdapterDescription,
            Probe?.AdapterDedicatedVideoMemoryBytes ?? 0, null, _logger);

    /// <summary>
    /// ConfigureAwait(true) resumes on the calling context, so Probe, _environmentWarning and the
    /// event are set back on the dispatcher.
    /// </summary>
    private async Task RunEnvironmentProbeAsync()
    {
        // Off the dispatcher, so the window keeps drawing while the probe runs.
        EnvironmentProbeResult result = await Task.Run(ProbeEnvironment).ConfigureAwait(true);

        // The agent may have been disposed while the probe ran.
        if (result is null || _disposed)
        {
            return;
        }

        Probe = result;
        _logger.Info(LogCategory, result.ToString());

        // For example, with capture and Media Foundation present but no D3D device, the line reads
        // "a hardware Direct3D 11 device unavailable." The probe's Failure is appended in
        // parentheses when there is one.
        if (!result.CanCapture)
        {
            // The one up-front line, so the first thing in the log says what is missing.
            var missing = new List<string>();

            if (!result.WgcSupported)
            {
                missing.Add("Windows.Graphics.Capture");
            }

            if (!result.D3D11Available)
            {
                missing.Add("a hardware Direct3D 11 device");
            }

            if (!result.MediaFoundationAvailable)
            {
                missing.Add("Media Foundation");
            }

            _environmentWarning = LocalizedMessage.Of("Env_CannotRecord");
            _logger.Error(LogCategory, "this machine cannot capture: " + string.Join(", ", missing) +
                                       " unavailable" + (result.Failure is null ? "." : $" ({result.Failure})."));
            EnvironmentWarningRaised?.Invoke();
        }

        // Raised whether or not capture is possible, so the window shows the probe result either
        // way.
        Raise();

        // Skipped when the probe failed: there is nothing to self-test without a device.
        if (result.CanCapture)
        {
            await RunEncoderSelfTestAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Runs a test encode once, at startup, off the dispatcher, unless config.json forces the
    /// encoder choice.
    /// </summary>
    /// <remarks>
    /// The encode gets its own D3D device and writes into the recordings folder; its result is
    /// only logged. Handling the result happens back on the dispatcher.
    /// </remarks>
    private async Task RunEncoderSelfTestAsync()
    {
        // A forced value sets the encoder without any test. When no value is forced, nothing in
        // this method changes UseHardwareEncoder.
        if (Config.Encoder.UseHardwareEncoder is { } forced)
        {
            UseHardwareEncoder = forced;
            _logger.Info(LogCategory,
                "encoder self-test skipped: config.json forces the " +
                (forced ? "hardware" : "software") + " encoder");
            return;
        }

        // Read here on the dispatcher, so the background lambda never touches Config.
        int frameRate = Config.EffectiveFrameRate;
        bool matrix = Config.Encoder.SelfTestMatrix;
        int bitrate = Config.EffectiveBitrate;
        bool fragmented = UseFragmentedContainer;
        bool cbrRateControl = Config.Encoder.UseCbrRateControl;

        // The test's device factory is disposed by the using as soon as the test returns; it is
        // separate from the recording device in _devices.
        EncoderSelfTest.Result? result = await Task.Run(
            () => _guard.Run("run the encoder self-test", () =>
            {
                using D3DDeviceFactory devices = D3DDeviceFactory.Create();

                return EncoderSelfTest.Run(
                    devices, AgentPaths.Recordings, frameRate, bitrate, _logger,
                    preferMatrixConversion: matrix, preferFragmentedContainer: fragmented,
                    preferCbrRateControl: cbrRateControl);
            }, null)).ConfigureAwait(true);

        // A null result or a disposed agent leaves nothing to log or raise.
        if (result is null || _disposed)
        {
            return;
        }

        _logger.Info(LogCategory, result.ToString());

        // This line needs both a failed shipped configuration and an alternative that did close a
        // file.
        if (!result.CanProducePlayableFile
            && result.WorkingVariant is { } workingVariant)
        {
            _logger.Error(LogCategory,
                $"the shipped configuration cannot close a file here, but '{workingVariant.Variant}' closed one " +
                $"{workingVariant.Passes}/{workingVariant.Runs} times — a playable {workingVariant.FileSizeBytes}-byte MP4 with " +
                $"encoder \"{workingVariant.EncoderName}\". Report this line; whether it is the FIX depends on why, " +
                "and this log alone may not say.");
        }

        // The missing-encoder and could-not-run reports are exclusive, and missing-encoder takes
        // priority.
        if (result.LooksLikeNoUsableEncoder)
        {
            _logger.Error(LogCategory,
                "this machine has no usable H.264 encoder: nothing in the pipeline will " +
                "accept our frames (MF_E_INVALIDMEDIATYPE), on adapter \"" + (Probe?.AdapterDescription ?? "unknown") +
                "\". Recording will fail to START, not just fail to finalise. A machine with no GPU reports exactly this.");
        }
        else if (result.CouldNotRun)
        {
            _logger.Warning(LogCategory,
                "the encoder self-test could not run, so nothing is known about whether " +
                "recordings on this machine will be playable. Recording continues exactly as before. " +
                "The stack trace above is OUR bug, not the encoder's.");
        }

        // This fires for any test that ran and could not produce a playable file, so it can follow
        // either of the error lines above.
        if (!result.CanProducePlayableFile && !result.CouldNotRun)
        {
            _logger.Error(LogCategory,
                "recordings on this machine may NOT be playable: a test encode finished but the container could not " +
                "be closed cleanly. Each recording is measured when it is filed — one that kept a complete index uploads " +
                "normally, one that did not is held and never uploaded. There is no software fallback today — see the software attempt above for what one would have to solve.");
        }

        Raise();
    }

    /// <summary>
    /// Raised if the environment probe finds the machine cannot capture at all.
    /// </summary>
    internal event Action? EnvironmentWarningRaised;

    /// <summary>
    /// Returns null on success, or a message for the window. The no-Windows-target case returns a
    /// message even though the configuration has already been saved.
    /// </summary>
    internal async Task<string?> ConfigureAsync(int appId, bool isMainlandChina,
                                                string? workEmail = null)
    {
        _logger.Info(LogCategory, $"resolving appId {appId}");

        // Held for the whole resolve, so a ready update is not applied in the middle of it.
        using IDisposable suspension = SuspendUpdates($"resolving appId {appId}");

        // The address is taken from the switch, per call and without touching Config.
        BackendSettings backend = Config.Backend with {IsMainlandChina = isMainlandChina};

        ApiResult<AppDetails> result;

        try
        {
            // This temporary client is disposed after the one call, so a rejected AppId never
            // moves the shared client.
            using (var resolver = new GameLibraryApiClient(backend.EffectiveBaseAddress, _logger))
            {
            result = await resolver.GetAppDetailsAsync(appId, _shutdown.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown cancels the resolve; nothing is saved.
            return Strings.Common_Cancelled;
        }
        catch (Exception ex)
        {
            _logger.Error(LogCategory, $"resolving appId {appId} threw", ex);
            return Strings.AppId_CheckFailed;
        }

        if (!result.Success)
        {
            _logger.Error(LogCategory, result.IsTransient
                ? $"could not reach the backend to resolve appId {appId}: {result.Error}"
                : $"appId {appId} was rejected by the backend: {result.Error}");
            // Transient failures read as unreachable and anything else as not recognised, the same
            // split LookupAppAsync uses.
            return result.IsTransient ? Strings.AppId_Unreachable : Strings.AppId_NotRecognized;
        }

        AppDetails details = result.Value;
        // An app with no Windows target gets empty criteria here rather than null.
        TargetCriteria target = details.WindowsTarget?.ToCriteria()
            ?? new TargetCriteria(ProcessName: null, TitlePattern: null);

        AppConfig updated = Config with
        {
            AppId = details.AppId,
            Backend = backend,
            WorkEmail = string.IsNullOrWhiteSpace(workEmail) ? null : workEmail.Trim(),
            AppDetails = new CachedAppDetails(
                details.AppId, details.GameName, details.DeveloperName,
                details.GameId, target, details.WindowsTarget?.LauncherProcessName,
                details.Fps, details.Bitrate,
                DateTimeOffset.UtcNow),
        };

        // Both captured before the save, which replaces Config.
        string previousAddress = Config.Backend.EffectiveBaseAddress;
        // Read before the save, because the save replaces Config.
        bool mainlandChanged = Config.Backend.IsMainlandChina != isMainlandChina;

        // A failed save leaves Config, the API host and the watcher exactly as they were.
        if (!_store.Save(updated))
        {
            return Strings.Config_SaveFailed;
        }

        Config = updated;

        // Said once on an actual change rather than on every save.
        if (!string.Equals(previousAddress, backend.EffectiveBaseAddress,
                StringComparison.OrdinalIgnoreCase))
        {
            // While an upload chain is draining, this only parks the new host until later.
            RePointApiClient(backend.EffectiveBaseAddress);
        }
        else if (mainlandChanged)
        {
            // config.json's baseAddress outranks the checkbox, so the answer is saved but unused.
            _logger.Info(LogCategory,
                "mainland-china answer saved as " + isMainlandChina + ", but config.json's backend.baseAddress " +
                "outranks it; staying on " + backend.EffectiveBaseAddress);
        }

        // Re-armed first, then the queue counters are refreshed, and only then is the window told.
        ApplyConfiguration();
        RefreshQueue();
        Raise();

        AppIdSeed.TryConsume(AppContext.BaseDirectory);

        _logger.Info(LogCategory,
            $"capture settings for appId {appId}: {Config.DescribeFrameRate()}, {Config.DescribeBitrate()}");

        // The configuration stays saved; the caller receives a message naming the game instead of
        // null.
        if (details.WindowsTarget is null)
        {
            // Saved, but nothing can be watched until the backend names a Windows target.
            _logger.Warning(LogCategory,
                $"appId {appId} resolved to {details.GameName} with no extraPayload.windows.processName; " +
                "register a Windows target, or set a manual override with capture-spike --set-target");
            return Strings.Current("AppId_NoWindowsGame", appId, details.GameName);
        }

        _logger.Info(LogCategory, $"configured for appId {appId}: {target}");

        // Null tells the caller the AppId resolved to a watchable Windows target.
        return null;
    }
}
