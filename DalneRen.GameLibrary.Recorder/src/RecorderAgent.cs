using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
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

/// <summary>
/// The orchestrator: capture and upload meet here.
/// </summary>
/// <remarks>
/// <para>
/// Nothing in here knows how to arrange widgets; the window binds to <see cref="Ui"/> and
/// <see cref="Changed"/>. Everything that touches the agent's state is marshalled to the dispatcher,
/// so the session machine, the queue fields and the watcher are only used from one thread.
/// </para>
/// </remarks>
internal sealed partial class RecorderAgent : IDisposable
{
    private const string LogCategory = "agent";

    private readonly Dispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly Guarded.Scope _guard;
    private readonly Func<string> _logFilePath;
    private readonly ConfigStore _store;
    private readonly UploadQueue _queue;
    private readonly GameLibraryApiClient _api;
    private readonly UploadWorker _uploads;
    private readonly UpdateService _updater;
    private readonly SessionStateMachine _machine;
    private readonly TargetWatcher _watcher;
    private readonly Queue<QueuedRecording> _pendingUploads = new();
    private readonly HashSet<string> _chainedUploadIds = [];

    private D3DDeviceFactory? _devices;
    private RecordingSession? _session;

    private bool _draining;

    private string? _sessionFile;

    /// <summary>
    /// A manual Stop already on its way to the session — see <see cref="UserStop"/>. Set and read
    /// on the dispatcher.
    /// </summary>
    private UserStop? _userStop;

    private int _uploadPosition;
    private int _uploadTotal;
    private long _uploadBytes;
    private bool _pendingReconfigure;
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// Set once the agent has seen the plain-MP4 close fail on this machine, so every later
    /// session uses the fragmented container straight away. See
    /// <see cref="AdoptFragmentedIfPlainFinaliseFailed"/>.
    /// </summary>
    private bool _fragmentedByEvidence;

    /// <summary>
    /// The container the current or last session was opened with. Kept apart from the setting,
    /// which can change while a recording runs.
    /// </summary>
    private bool _sessionContainerFragmented;

    private LocalizedMessage? _environmentWarning;
    private LocalizedMessage? _lastError;
    private LocalizedMessage? _containedFault;

    /// <summary>
    /// Whether sessions use the hardware encoder. Written by <see cref="RunEncoderSelfTestAsync"/>
    /// on the dispatcher, read when a session is built — both on that thread.
    /// </summary>
    internal bool UseHardwareEncoder { get; private set; } = true;
    private int _updateSuspensions;
    private LocalizedMessage? _uploadError;
    private string? _pendingApiBaseAddress;
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>
    /// The queue composition last written to the log by <see cref="LogQueueComposition"/>; all -1
    /// until the first observation.
    /// </summary>
    private (int Parked, int UploadBlocked, int Held, int Declined, int Unplayable) _loggedComposition = (-1, -1, -1, -1, -1);

    internal RecorderAgent(Dispatcher dispatcher, ILogger logger, Func<string> logFilePath)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        _guard = Guarded.For(logger, LogCategory);
        _logFilePath = logFilePath;

        _store = new ConfigStore(AgentPaths.Root, logger);
        Config = _store.Load();

        _queue = new UploadQueue(AgentPaths.Queue, logger);

        // A rejected base address is only logged. EffectiveBaseAddress is what the client below
        // uses.
        if (Config.Backend.BaseAddressWasRejected)
        {
            logger.Warning(LogCategory,
                $"config backend.baseAddress '{Config.Backend.BaseAddress}' is not an absolute http or https URL; " +
                $"using {Config.Backend.EffectiveBaseAddress} instead");
        }

        logger.Info(LogCategory,
            $"backend {Config.Backend.EffectiveBaseAddress} (from {Config.Backend.EffectiveBaseAddressSource})");
        _api = new GameLibraryApiClient(Config.Backend.EffectiveBaseAddress, logger);
        DeviceIdentifier = DeviceId.ForThisMachine(logger);
        // keepLocalCopies is a delegate, so SetKeepLocalCopies takes effect on the next upload
        // without rebuilding the worker.
        _uploads = new UploadWorker(_queue, _api, DescribeDevice, logger: logger,
            expiryMargin: Config.Upload.UrlExpiryMargin,
            stallTimeout: Config.Upload.EffectiveStallTimeout,
            maxUploadDuration: Config.Upload.EffectiveMaxUploadDuration,
            keepLocalCopies: () => Config.KeepLocalCopies,
            keptRecordingsDirectory: AgentPaths.Recordings);
        _uploads.UploadProgress += OnUploadProgress;

        // The update settings are also read through a delegate, so a changed Config is seen on the
        // next check.
        _updater = new UpdateService(_api, AgentPaths.Updates, Version,
            () => Config.Update, logger: logger);

        _machine = new SessionStateMachine(logger: logger);
        _machine.Transitioned += OnTransitioned;

        // The sweep interval is read once, here. Changing it in Config later does not change the
        // running watcher.
        _watcher = new TargetWatcher(logger, interval: Config.Watcher.EffectiveSweepInterval);
        _watcher.TargetAcquired += OnTargetAcquired;
        _watcher.TargetLost += OnTargetLost;
    }

    /// <summary>Raised after anything the window needs to redraw.</summary>
    internal event Action? Changed;

    /// <summary>The agent's settings as they are on disk right now.</summary>
    internal AppConfig Config { get; private set; }

    /// <summary>The whole state the window renders.</summary>
    internal UiState Ui => _machine.Ui;

    /// <summary>The opaque per-install identifier.</summary>
    internal string DeviceIdentifier { get; }

    /// <summary>What the startup probe found. Null until it has finished.</summary>
    internal EnvironmentProbeResult? Probe { get; private set; }

    /// <summary>The container to open the next session with: the setting, or else the evidence.</summary>
    private bool UseFragmentedContainer => Config.Encoder.UseFragmentedMp4 ?? _fragmentedByEvidence;

    internal string? EnvironmentWarning => _environmentWarning?.ToString();

    /// <summary>The error the window is currently showing, or null.</summary>
    internal string? LastError => _lastError?.ToString();

    /// <summary>
    /// A contained fault. Deliberately apart from <see cref="LastError"/>: it never drives the
    /// session state.
    /// </summary>
    internal string? ContainedFault => _containedFault?.ToString();

    internal WindowInfo? WatchedTarget => _watcher.CurrentTarget;

    /// <summary>The encoder that is actually running, for diagnostics.</summary>
    internal string? EncoderName { get; private set; }

    /// <summary>
    /// When the current recording began, in local time, for the window's elapsed-time readout.
    /// </summary>
    internal DateTimeOffset? RecordingStartedAt { get; private set; }

    /// <summary>
    /// A manual stop has finished and the window may leave Stopping.
    /// </summary>
    internal event Action<UserStop>? UserStopCompleted;

    internal bool IsPaused => _machine.State == SessionState.Paused;

    /// <summary>
    /// Pausing is refused while a manual stop is settling: stopping the file belongs to the
    /// Stop button.
    /// </summary>
    internal bool CanPause =>
        _machine.CanFire(SessionTrigger.Paused) && _userStop is null;

    internal bool CanResume => _machine.CanFire(SessionTrigger.Resumed);

    /// <summary>
    /// True while a recording is running that is not already stopping and no manual stop is settling.
    /// </summary>
    internal bool CanStopRecording => _session is { IsStopping: false } && _userStop is null;

    /// <summary>
    /// Raised with the quit reason when the application should exit.
    /// </summary>
    internal event Action<string>? QuitRequested;

    /// <summary>
    /// True when nothing is recording, draining or settling, no update suspension is held, and the
    /// session machine is in a state that is safe to interrupt.
    /// </summary>
    internal bool IsIdleForUpdate =>
        !_disposed && _session is null && !_draining && _userStop is null && _updateSuspensions == 0
        && SessionStateMachine.IsSafeToInterrupt(_machine.State);

    /// <summary>
    /// Keeps a ready update from being applied until the returned handle is disposed.
    /// </summary>
    internal IDisposable SuspendUpdates(string reason) => new UpdateSuspension(this, reason);

    private sealed class UpdateSuspension : IDisposable
    {
        private readonly RecorderAgent _agent;
        private readonly string _reason;
        private bool _released;

        internal UpdateSuspension(RecorderAgent agent, string reason)
        {
            _agent = agent;
            _reason = reason;
            // Suspensions are counted, and IsIdleForUpdate needs the count to be exactly zero. Any
            // number of handles can be outstanding at once.
            _agent._updateSuspensions++;
            agent._logger.Debug(LogCategory, $"updates suspended: {reason}");
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so double disposal cannot push the count below zero.
            if (_released)
            {
                return;
            }

            _released = true;
            _agent._updateSuspensions--;
            _agent._logger.Debug(LogCategory, $"updates resumed: {_reason}");
        }
    }

    /// <summary>
    /// Resolves an AppId without saving anything.
    /// </summary>
    internal async Task<AppLookup> LookupAppAsync(int appId, bool isMainlandChina)
    {
        ApiResult<AppDetails> result;

        try
        {
            // The lookup uses a throwaway client with the region flag overridden. The shared _api
            // is never re-pointed just to check an AppId, and `using` disposes this client after
            // the call.
            string baseAddress = (Config.Backend with { IsMainlandChina = isMainlandChina })
                .EffectiveBaseAddress;
            using var resolver = new GameLibraryApiClient(baseAddress, _logger);
            result = await resolver.GetAppDetailsAsync(appId, _shutdown.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation only comes from shutdown. It returns neither a name nor a problem, so
            // nothing is shown.
            return new AppLookup(null, null);
        }
        catch (Exception ex)
        {
            _logger.Error(LogCategory, $"looking up appId {appId} threw", ex);
            return new AppLookup(null, Strings.AppId_CheckFailed);
        }

        if (result.Success)
        {
            return new AppLookup(result.Value.GameName, null);
        }

        _logger.Info(LogCategory, $"appId {appId} did not resolve: {result.Error}");

        return new AppLookup(null,
            result.IsTransient ? Strings.AppId_Unreachable : Strings.AppId_NotRecognized);
    }

    /// <summary>
    /// Forgets the saved AppId, its cached details and the work email, effective at once.
    /// </summary>
    internal void ClearConfiguration()
    {
        // Only the AppId, its cached details and the work email are cleared. All other settings
        // are kept.
        AppConfig cleared = Config with {AppId = null, AppDetails = null, WorkEmail = null};

        // The save comes first. Config changes only on success, so a failed save leaves the
        // in-memory settings matching the disk.
        if (!_store.Save(cleared))
        {
            _lastError = LocalizedMessage.Of("Config_SaveFailed");
            Raise();
            return;
        }

        Config = cleared;
        ApplyConfiguration();
        Raise();
    }

    /// <summary>
    /// Changes whether a confirmed recording's local copy is kept, effective at once without
    /// restarting. Persists to <c>config.json</c>; a failed save does not flip the in-memory value.
    /// </summary>
    internal void SetKeepLocalCopies(bool value)
    {
        // An unchanged value returns before any write to disk.
        if (Config.KeepLocalCopies == value)
        {
            return;
        }

        var updated = Config with {KeepLocalCopies = value};

        if (!_store.Save(updated))
        {
            _lastError = LocalizedMessage.Of("Config_SaveFailed");
            Raise();
            return;
        }

        Config = updated;
        _logger.Info(LogCategory, value
            ? "keeping local copies: a confirmed recording will stay in the queue folder"
            : "not keeping local copies: a confirmed recording will be deleted");
        Raise();
    }

    /// <summary>
    /// Moves the API calls to a new backend host, or parks the change while an upload chain is in
    /// flight.
    /// </summary>
    private void RePointApiClient(string host)
    {
        // During a drain, every call for one recording's backend session must reach the same host.
        // The new host waits in _pendingApiBaseAddress, and only the latest request is kept.
        if (_draining)
        {
            _pendingApiBaseAddress = host;
            _logger.Info(LogCategory,
                $"backend host change to {host} parked: an upload chain is in flight and each " +
                "recording's session calls must all reach the host that issued the session");
            return;
        }

        _pendingApiBaseAddress = null;
        _api.SetBaseAddress(host);
        _logger.Info(LogCategory, $"backend {host} (from {Config.Backend.EffectiveBaseAddressSource}); " +
                                  "lookups, sessions and update checks all move with it");
    }

    private void ApplyPendingApiBaseAddress()
    {
        string? host = _pendingApiBaseAddress;
        if (host is null)
        {
            return;
        }

        // This is cleared before the switch so the same parked host is never applied twice.
        _pendingApiBaseAddress = null;
        _api.SetBaseAddress(host);
        _logger.Info(LogCategory, $"backend {host} (parked during an upload, applied now)");
    }

    /// <summary>
    /// Dismisses the current error and leaves the Error state if the machine is in it.
    /// </summary>
    internal void DismissError()
    {
        _lastError = null;

        if (_machine.State == SessionState.Error)
        {
            // Reset is fired only from Error. Other states are left for ReacquireNow.
            _machine.Fire(SessionTrigger.Reset);
        }

        ReacquireNow("an error was dismissed", releaseHeldTarget: true);
        Raise();
    }

    /// <summary>
    /// Surfaces a contained fault. Unlike <see cref="Fault"/>, this never changes the session
    /// state and never stops a recording.
    /// </summary>
    internal void NoteContainedFault(string detail)
    {
        // This is marshalled so the fault field is written only on the dispatcher, whatever thread
        // reports it.
        Post(() =>
        {
            _logger.Warning(LogCategory, "contained fault: " + detail);
            _containedFault = LocalizedMessage.Of("Fault_Contained");
            Raise();
        });
    }

    /// <summary>
    /// Dismisses the contained-fault notice; nothing else changes.
    /// </summary>
    internal void DismissContainedFault()
    {
        Post(() =>
        {
            _containedFault = null;
            Raise();
        });
    }

    /// <summary>
    /// Stops watching for the current game without stopping the process.
    /// </summary>
    internal void Pause()
    {
        if (!CanPause)
        {
            return;
        }

        _logger.Info(LogCategory, "pausing: the tester asked the agent to stop watching");
        // The watcher is stopped before the machine is asked. If the transition is refused,
        // nothing new is recorded anyway.
        _watcher.Stop();

        if (!_machine.Fire(SessionTrigger.Paused).Accepted)
        {
            _logger.Warning(LogCategory,
                $"pause was refused from {_machine.State}; the watcher is stopped");
        }

        Raise();
    }

    internal void Resume()
    {
        if (!CanResume)
        {
            return;
        }

        _logger.Info(LogCategory, "resuming: the tester asked the agent to watch again");
        // Resume reuses ApplyConfiguration. That fires Resumed from Paused and starts the watcher
        // with the current settings.
        ApplyConfiguration();
        Raise();
    }

    /// <summary>
    /// Stops the recording on request, with the outcome the tester chose.
    /// </summary>
    /// <remarks>
    /// Fire-and-forget: the stop runs off the dispatcher so the window stays responsive while the
    /// encoder finalises.
    /// </remarks>
    internal void StopRecording(bool upload)
    {
        RecordingSession? session = _session;

        // Nothing to stop, a manual stop already settling, or the session already stopping.
        if (session is null || _userStop is not null || session.IsStopping)
        {
            return;
        }

        // _userStop is set before the stop is queued. From this point CanPause, CanStopRecording
        // and BeginRecording all refuse until the stop settles.
        _userStop = upload ? UserStop.Upload : UserStop.Discard;
        SessionEndReason reason = upload ? SessionEndReason.UserStopped : SessionEndReason.UserStoppedAndDiscarded;
        string detail = upload ? "the tester pressed Stop & upload" : "the tester pressed Stop & discard";

        _logger.Info(LogCategory, $"stopping the recording on request: {detail}");

        // The guard logs a throw and returns; it never rethrows into the task, which nothing observes.
        _ = Task.Run(() => _guard.Run("stop the recording on request", () => session.Stop(reason, detail)));
        Raise();
    }

    /// <summary>
    /// Ends a manual "Stop &amp; discard": the watcher stays stopped and the agent is paused.
    /// </summary>
    private void SettleDiscard()
    {
        _logger.Info(LogCategory,
            "the manual stop (Discard) has settled; the watcher is stopped and the agent is paused until Save & Start or Resume");
        _watcher.Stop();

        // Queued is left first, so the Paused trigger fires from the state Reset produced.
        ReleaseQueuedSession();

        // A discarded manual stop is not a request to record again.
        if (!_machine.Fire(SessionTrigger.Paused).Accepted)
        {
            _logger.Warning(LogCategory,
                $"could not enter Paused from {_machine.State} after a discarded manual stop; the watcher is " +
                "stopped regardless, so nothing will be recorded until the tester starts again");
        }
    }

    /// <summary>
    /// Ends a manual "Stop &amp; upload": the agent is re-armed unless something left it outside Armed.
    /// </summary>
    private void SettleUpload()
    {
        // Queued is left first, so the Armed check reads the state after Reset rather than Queued.
        ReleaseQueuedSession();

        // Whatever put the machine outside Armed stays on screen rather than being replaced.
        if (_machine.State != SessionState.Armed)
        {
            _logger.Warning(LogCategory,
                $"the manual stop (Upload) has settled in {_machine.State}, so the agent is not re-armed; " +
                "whatever put it there stays on screen until it is dismissed");
            return;
        }

        string name = Config.EffectiveGameName ?? "the game";

        _logger.Info(LogCategory, Config.AdoptRunningTarget
            ? $"the manual stop (Upload) has settled; the agent is watching again, and will record {name} again if it is still open"
            : $"the manual stop (Upload) has settled; the agent is watching again, but adoptRunningTarget is false, so {name} will be held without recording until it is closed and launched again");

        ApplyConfiguration();
    }

    /// <summary>
    /// Reads the saved configuration and puts the agent in the matching state:
    /// <list type="bullet">
    /// <item><description>No AppId → <see cref="SessionState.Unconfigured"/>, no watcher.</description></item>
    /// <item><description>AppId present → watching for its executable.</description></item>
    /// </list>
    /// While a session is alive it only marks the change as pending.
    /// </summary>
    private void ApplyConfiguration()
    {
        if (_disposed)
        {
            return;
        }

        // Never re-arm under a recording; re-apply once the file is written.
        if (_session is not null)
        {
            _pendingReconfigure = true;
            _logger.Info(LogCategory, "a recording is in flight; finishing it before re-arming");
            _watcher.Stop();
            return;
        }

        if (!Config.IsConfigured)
        {
            _watcher.Stop();

            if (_machine.State != SessionState.Unconfigured)
            {
                _machine.Fire(SessionTrigger.Unconfigured);
            }

            return;
        }

        // Each check reads the state the previous Fire left, so Reset, Configured and Resumed must
        // run in this order before the watcher starts.
        if (_machine.State == SessionState.Error)
        {
            _machine.Fire(SessionTrigger.Reset);
            _lastError = null;
        }

        if (_machine.State == SessionState.Unconfigured)
        {
            _machine.Fire(SessionTrigger.Configured);
        }

        if (_machine.State == SessionState.Paused)
        {
            _machine.Fire(SessionTrigger.Resumed);
        }

        // Start returns false when the target has no executable name. A title-only match is
        // refused and surfaced as a fault instead.
        if (!_watcher.Start(Config.Target, Config.AdoptRunningTarget))
        {
            _logger.Error(LogCategory,
                "the configured target has no executable name, so the watcher will not start; " +
                "a window title alone can be matched by an unrelated window that merely shows the game's name");
            Fault(LocalizedMessage.Of("AppId_NoWindowsGame",
                Config.EffectiveAppId, Config.EffectiveGameName ?? Strings.Target_TheGame));
            return;
        }

        // WatcherStarted is fired only from Idle. Other states reached above are left as they are.
        if (_machine.State == SessionState.Idle)
        {
            _machine.Fire(SessionTrigger.WatcherStarted);
        }

        ReacquireNow("the configuration changed");
    }

    private void OnTargetAcquired(WindowInfo target)
    {
        // This is posted so BeginRecording runs on the dispatcher like every other change to the
        // agent's state.
        Post(() => BeginRecording(target));
    }

    private void BeginRecording(WindowInfo target)
    {
        if (_disposed)
        {
            return;
        }

        // A target found while a manual stop is settling must not open a second session. Settling
        // decides whether the agent re-arms.
        if (_userStop is not null)
        {
            _logger.Info(LogCategory, $"not recording {target.ExecutableName}: a manual stop is still settling");
            return;
        }

        if (!_machine.Fire(SessionTrigger.TargetAcquired).Accepted)
        {
            return;
        }

        // The config snapshot is taken once. Both the session and its Finished handler use it, so
        // a settings change mid-recording cannot alter how this recording is described or handled.
        AppConfig config = Config;
        _lastError = null;
        Raise();

        // Checked before the device exists.
        DiskSpaceVerdict space = DiskSpaceCheck.ForPath(
            AgentPaths.Recordings, config.EstimatedBytesPerSecond, logger: _logger);

        if (!space.HasEnough)
        {
            _logger.Error(LogCategory, "not enough disk space to record: " + space.Detail);
            Fault(LocalizedMessage.Of("Recording_NoDiskSpace"));
            return;
        }

        D3DDeviceFactory? devices = EnsureDevices();

        if (devices is null)
        {
            return;
        }

        // Created before the session so every line the session writes carries it; the file is
        // named after it too.
        string provisionalId = _queue.NewProvisionalId();
        StampSessionId(provisionalId);

        string file = Path.Combine(AgentPaths.Recordings, provisionalId + ".mp4");

        string? targetAppVersion = TargetAppVersion.TryRead(target.ProcessId, _logger);

        // Filled in by the reporting task once the backend has opened a session.
        var liveSessionId = new LiveSessionId();

        RecordingSession? session = null;

        try
        {
            // The setting's tristate is resolved here, once, and remembered for this session.
            bool fragmented = config.Encoder.UseFragmentedMp4 ?? _fragmentedByEvidence;
            // This is a snapshot of the container this session was really opened with.
            // AdoptFragmentedIfPlainFinaliseFailed reads the snapshot, not the setting, because
            // the setting can be changed while the recording runs.
            _sessionContainerFragmented = fragmented;

            session = new RecordingSession(
                target.Handle, config.Target.ProcessName, file, devices, config.EffectiveFrameRate,
                config.EffectiveBitrate,
                fragmented: fragmented,
                cbrRateControl: config.Encoder.UseCbrRateControl,
                logger: _logger, useHardwareEncoder: UseHardwareEncoder);
            session.Start();

            session.Finished += outcome => OnSessionFinished(outcome, provisionalId, liveSessionId,
                target, targetAppVersion, config);

            session.StopStalled += (_, stage) =>
                OnSessionStopStalled(session, stage);

            // _session is assigned only after Start succeeded. A throw above therefore leaves
            // _session null, and the catch blocks clean up through the local variable instead.
            _session = session;
            _sessionFile = file;
            RecordingStartedAt = DateTimeOffset.Now;
            EncoderName = session.EncoderName;
            _machine.Fire(SessionTrigger.RecordingStarted);

            _logger.Info(LogCategory,
                $"recording {target.ExecutableName} {targetAppVersion ?? "(no version)"} " +
                $"-> {Path.GetFileName(file)} " +
                $"(encoder: {EncoderName ?? "unknown"}, {config.DescribeFrameRate()}, {config.DescribeBitrate()})");

            Raise();

            // Not awaited: the metadata request must never delay capture.
            _ = ReportSessionStartedAsync(liveSessionId, provisionalId, config, targetAppVersion);
        }
        catch (CaptureUnavailableException ex) when (ex.IsTransient)
        {
            // session may still be null here if the constructor threw.
            DiscardFailedStart(session, file);

            _logger.Info(LogCategory, "target vanished before capture started: " + ex.Message);
            _machine.Fire(SessionTrigger.TargetLost);
            StampSessionId(null);
            Raise();
        }
        catch (CaptureUnavailableException ex)
        {
            DiscardFailedStart(session, file);

            _logger.Error(LogCategory, $"capture unavailable ({ex.Reason}): {ex.Message}", ex);
            Fault(DescribeCaptureFailure(ex, target));
        }
        catch (Exception ex)
        {
            DiscardFailedStart(session, file);

            _logger.Error(LogCategory, "could not start the recording", ex);
            _logger.Error(LogCategory, "could not start recording " + target.ExecutableName + ": " + ex.Message, ex);
            Fault(LocalizedMessage.Of("Recording_CouldNotStart"));
        }
    }

    /// <summary>
    /// Opens the backend session for a recording that is already running, off every capture
    /// and recording path.
    /// </summary>
    /// <remarks>
    /// Every failure only logs: a recording whose session never opens gets one when it uploads.
    /// </remarks>
    private async Task ReportSessionStartedAsync(
        LiveSessionId liveSessionId, string provisionalId, AppConfig config, string? targetAppVersion)
    {
        CancellationToken shutdown = _shutdown.Token;

        try
        {
            // Describing the device and network runs on the thread pool, and ConfigureAwait(false)
            // keeps it there. Code after these awaits must not touch fields that are only used on
            // the dispatcher.
            SessionStartInfo? info = await Task.Run(
                () => SessionStartInfoFactory.ForNewRecording(
                    config, DescribeDevice(), WindowsDeviceProbe.DescribeNetworkType(_logger),
                    Version, targetAppVersion),
                shutdown).ConfigureAwait(false);

            // A null info opens no session. The upload creates one later.
            if (info is null)
            {
                return;
            }

            ApiResult<SessionCreated> result =
                await _api.CreateSessionAsync(info, shutdown).ConfigureAwait(false);

            if (!result.Success)
            {
                // A failure during shutdown gets its own log line because nothing will upload this
                // recording automatically.
                if (shutdown.IsCancellationRequested)
                {
                    _logger.Info(LogCategory,
                        $"{provisionalId}: no backend session was opened — the agent is shutting down. " +
                        "The recording is finalised into the queue, and nothing will upload it automatically; " +
                        "collect it with capture-spike --drain.");
                    return;
                }

                _logger.Warning(LogCategory,
                    $"{provisionalId}: could not open a backend session ({result.Error}). The recording " +
                    "is unaffected; its session will be created when it uploads.");

                return;
            }

            // This is written from a pool thread. The reporting task only fills in liveSessionId
            // and logs.
            liveSessionId.Value = result.Value.SessionId;
            _logger.Info(LogCategory, $"{provisionalId}: recording into backend session {result.Value.SessionId}");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.Error(LogCategory, $"{provisionalId}: opening a backend session failed", ex);
        }
    }

    /// <summary>
    /// Closes the backend session of a recording that the agent is about to discard.
    /// </summary>
    /// <remarks>
    /// Best effort: without it the session would stay open until the backend reaps it.
    /// </remarks>
    private async Task CloseDiscardedBackendSessionAsync(
        string sessionId, string provisionalId, SessionOutcome outcome)
    {
        CancellationToken cancellation = _shutdown.Token;

        try
        {
            // The end report is built from the final outcome so the backend sees the real
            // duration, frames and size of what was discarded.
            var info = new SessionEndInfo(outcome.Recording.Duration, outcome.Recording.FramesWritten,
                outcome.Recording.FramesDropped, outcome.FramesFaulted, outcome.Recording.FileSizeBytes,
                outcome.Recording.EncoderName, outcome.TierName, outcome.Reason.ToString(), outcome.Recording.Resolution);

            ApiResult<SessionUploadTargets> result =
                await _api.EndSessionAsync(sessionId, info, cancellation).ConfigureAwait(false);

            if (!result.Success)
            {
                _logger.Info(LogCategory,
                    $"{provisionalId}: could not close the backend session for the discarded recording " +
                    $"({result.Error}). It stays open until the backend reaps it.");
                return;
            }

            _logger.Info(LogCategory,
                $"{provisionalId}: closed backend session {sessionId}; its recording was too short to keep");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.Error(LogCategory, $"{provisionalId}: closing the discarded recording's session failed", ex);
        }
    }

    /// <summary>
    /// Turns a capture failure the operator can act on into a sentence that says what to do, and
    /// keeps the rest on the generic line.
    /// </summary>
    private static LocalizedMessage DescribeCaptureFailure(CaptureUnavailableException ex, WindowInfo target)
    {
        // A target without an executable name falls back to the generic game wording.
        string name = target.ExecutableName ?? Strings.Target_TheGame;

        return ex.Reason switch
        {
            CaptureUnavailableReason.NoDisplayEnvironment =>
                LocalizedMessage.Of("Capture_SwitchToBorderless", name),

            CaptureUnavailableReason.ProtectedContent =>
                LocalizedMessage.Of("Capture_ProtectedContent", name),

            CaptureUnavailableReason.UnsupportedByOs => LocalizedMessage.Of("Env_CannotRecord"),

            CaptureUnavailableReason.DeviceRemoved => LocalizedMessage.Of("Capture_DeviceLost"),

            _ => LocalizedMessage.Of("Recording_Failed"),
        };
    }

    /// <summary>
    /// Records a plain-MP4 finalise failure and arranges for it not to recur.
    /// </summary>
    /// <remarks>
    /// Only a plain container that held frames and could not be closed counts, and only while the
    /// setting is left open. The switch to the fragmented container is persisted only for the known
    /// E_FAIL signature; otherwise it applies to this run only.
    /// </remarks>
    private void AdoptFragmentedIfPlainFinaliseFailed(SessionOutcome outcome, bool tooShort,
        QueuedRecording? queued)
    {
        // A plain file that closed, a session that was already fragmented, or a file with no
        // frames proves nothing about this machine. Each of these leaves the container choice
        // alone.
        if (outcome.Recording.Finalized || _sessionContainerFragmented || outcome.Recording.FramesWritten == 0)
        {
            return;
        }

        // An explicit setting is the tester's decision and is never overruled.
        if (Config.Encoder.UseFragmentedMp4 is not null)
        {
            return;
        }

        _fragmentedByEvidence = true;

        bool persisted = false;

        // Only the known E_FAIL signature is written to config.json. Any other HRESULT sets only
        // _fragmentedByEvidence, which lasts for this process, so the next start tries a plain MP4
        // again.
        if (outcome.Recording.FinalizeHresult == unchecked((int)0x80004005))
        {
            var adopted = Config with
            {
                Encoder = Config.Encoder with {UseFragmentedMp4 = true},
            };

            // Config is replaced only when the save succeeded, so memory never claims a setting
            // that disk does not hold.
            persisted = _store.Save(adopted);

            if (persisted)
            {
                Config = adopted;
            }
        }

        string outcomeText = persisted
            ? "Switching to FRAGMENTED recording for every future session and persisting the choice."
            : outcome.Recording.FinalizeHresult == unchecked((int)0x80004005)
                ? "Switching to FRAGMENTED recording; persisting the choice FAILED, so it applies to this run only."
                : "The failure is not the known E_FAIL signature, so this run switches to FRAGMENTED recording but the choice is NOT persisted - the next start retries plain.";

        string disposition = queued is not null
            ? "The recording that proved it is held in the queue folder; collect it with capture-spike --drain."
            : tooShort
                ? "The recording that proved it was under the five-second minimum and has been deleted."
                : "The recording that proved it could not be queued and remains in the recordings folder.";

        _logger.Error(LogCategory,
            $"this machine could not close a plain MP4 ({outcome.Recording.FramesWritten} frame(s) encoded, " +
            $"finalise failed with 0x{outcome.Recording.FinalizeHresult ?? 0:X8} - the error above has the " +
            $"detail). {outcomeText} {disposition}");
    }

    /// <summary>
    /// Releases a recording whose stop did not finish, so the agent can record again.
    /// </summary>
    /// <remarks>
    /// A report for a session the agent has already let go of changes nothing.
    /// </remarks>
    private void OnSessionStopStalled(RecordingSession? stalled, string stage)
    {
        // This is posted so the check against _session and the clearing of it run on the
        // dispatcher.
        Post(() =>
        {
            // This compares by reference. A late stall report for an older session must not
            // release a newer session that started after it.
            if (_session != stalled)
            {
                _logger.Info(LogCategory, "a stalled stop was reported for a session the agent has already let go of; nothing to release");
                return;
            }

            _logger.Error(LogCategory,
                $"releasing a recording whose stop stalled while {stage}. The file stays in the recordings folder and is not queued: its index was never written, so nothing can vouch for it.");

            // Clearing these lets IsIdleForUpdate and the next BeginRecording treat the agent as
            // free. The file stays on disk.
            _session = null;
            _sessionFile = null;
            RecordingStartedAt = null;

            // A stalled manual stop is its outcome — the tester must not be left on Stopping.
            _userStop = null;

            Fault(LocalizedMessage.Of("Recording_Failed"));
        });
    }

    /// <summary>Leaves Queued once the session's file has been handed on.</summary>
    private void ReleaseQueuedSession()
    {
        if (_machine.State == SessionState.Queued)
        {
            _machine.Fire(SessionTrigger.Reset);
        }
    }

    private void OnUploadProgress(QueuedRecording item, double fraction)
    {
        // Progress can arrive from the upload worker's thread, so the fraction is set on the
        // dispatcher.
        Post(() =>
        {
            UploadFraction = fraction;
            Raise();
        });
    }

    /// <summary>
    /// Logs the queue's composition by reason, only when it has changed since the last line.
    /// </summary>
    private void LogQueueComposition()
    {
        (int Parked, int UploadBlocked, int Held, int Declined, int Unplayable) now =
            (ParkedCount, UploadBlockedCount, HeldCount, DeclinedCount, UnplayableCount);

        bool changed =
            now.Parked != _loggedComposition.Parked
            || now.UploadBlocked != _loggedComposition.UploadBlocked
            || now.Held != _loggedComposition.Held
            || now.Declined != _loggedComposition.Declined
            || now.Unplayable != _loggedComposition.Unplayable;

        // The first observation is a baseline, so an empty queue then earns no line.
        bool firstPass = _loggedComposition.Parked < 0;

        // The baseline is updated before the early return so the next call compares against what
        // was just seen.
        _loggedComposition = now;

        if (!changed)
        {
            return;
        }

        if (now.Parked == 0 && now.UploadBlocked == 0 && now.Held == 0
            && now.Declined == 0 && now.Unplayable == 0)
        {
            if (!firstPass)
            {
                _logger.Info(LogCategory, "queue: nothing parked, blocked, held, discarded or unplayable");
            }
        }
        else
        {
            _logger.Info(LogCategory,
                $"queue composition: {QueueCount} item(s), {ByteSize.Compact(QueueBytes)}; " +
                $"noAppId={now.Parked - now.UploadBlocked} uploadBlocked={now.UploadBlocked} " +
                $"held={now.Held} discarded={now.Declined} unplayable={now.Unplayable}");
        }
    }

    // --- power --------------------------------------------------------------------------------

    /// <summary>
    /// Finishes the recording when the machine is about to sleep, so the current file is closed
    /// rather than left half-written.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        _guard.Run("PowerModeChanged " + e.Mode, () =>
        {
            // Only Suspend finishes the recording. Resume and status changes pass through.
            if (e.Mode != PowerModes.Suspend)
            {
                return;
            }

            FinalizeInFlightRecording("the machine is going to sleep");
        });
    }

    /// <summary>
    /// Same finish for log-off, shutdown and restart.
    /// </summary>
    private void OnSessionEnding(object sender, SessionEndingEventArgs e)
    {
        _guard.Run("SessionEnding " + e.Reason, () =>
        {
            FinalizeInFlightRecording($"the Windows session is ending ({e.Reason})");
        });
    }

    private D3DDeviceFactory? EnsureDevices()
    {
        // The device is created once and reused by every later session. A failed creation leaves
        // _devices null, so the next recording tries again.
        if (_devices is not null)
        {
            return _devices;
        }

        try
        {
            _devices = D3DDeviceFactory.Create();
            _logger.Info(LogCategory, "D3D11 device created on " + _devices.AdapterDescription);
            return _devices;
        }
        catch (CaptureUnavailableException ex)
        {
            _logger.Error(LogCategory, "no usable graphics device for recording: " + ex.Message, ex);
            Fault(LocalizedMessage.Of("Recording_CouldNotStart"));
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error(LogCategory, "could not create the D3D11 device", ex);
            _logger.Error(LogCategory, "could not create a graphics device for recording: " + ex.Message, ex);
            Fault(LocalizedMessage.Of("Recording_CouldNotStart"));
            return null;
        }
    }

    private void Fault(LocalizedMessage message)
    {
        _lastError = message;
        // Said in English: this line goes to a log an engineer reads.
        _logger.Error(LogCategory, message.InEnglish());
        // A fault from a state with no transition into Error still shows its message. Only the
        // state stays where it is.
        if (!_machine.Fire(SessionTrigger.FaultOccurred).Accepted)
        {
            _logger.Warning(LogCategory,
                $"fault reported while {_machine.State}, which has no transition into Error; " +
                "the message is surfaced without a state change");
        }

        // The session id is cleared from the logger so lines after a fault are not attributed to
        // the failed recording.
        StampSessionId(null);
        Raise();
    }

    /// <summary>Names the session for the log, or releases it when <c>null</c>.</summary>
    private void StampSessionId(string? provisionalId)
    {
        // Only FileLogger carries a session id. Other loggers ignore the stamp.
        if (_logger is FileLogger file)
        {
            file.SessionId = provisionalId;
        }
    }

    /// <summary>Clears the shown error whenever the machine leaves the Error state.</summary>
    private void OnTransitioned(SessionTransition transition)
    {
        // Any transition out of Error clears the shown error, including Reset fired from
        // DismissError and ApplyConfiguration.
        if (transition.From == SessionState.Error && transition.To != SessionState.Error)
        {
            _lastError = null;
        }
    }

    internal static string Version { get; } =
        typeof(RecorderAgent).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// How often a ready update re-checks whether the agent is idle, and how long it waits in all
    /// before giving up until the next check.
    /// </summary>
    private static readonly TimeSpan IdleRecheckInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaxIdleWait = TimeSpan.FromMinutes(30);
    private void Raise() =>
            Changed?.Invoke();
    private void DisposeCurrentSession() =>
                _session?.Dispose();
    internal readonly record struct AppLookup(string? GameName, string? Problem);
    internal enum UserStop { Upload, Discard }
}
