using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using DalneRen.GameLibrary.Capture;
using DalneRen.GameLibrary.Core.Configuration;
using DalneRen.GameLibrary.Core.Diagnostics;
using DalneRen.GameLibrary.Core.Update;

namespace DalneRen.GameLibrary.Recorder;

/// <summary>
/// Starting and stopping the agent, and the dispatcher it runs on.
/// </summary>
internal sealed partial class RecorderAgent
{
    /// <summary>How long a shutdown waits for the recording in flight to be written.</summary>
    private static readonly TimeSpan FinalizeWait = TimeSpan.FromSeconds(30);

    /// <summary>A stop is in progress, or a manual stop has not settled yet.</summary>
    internal bool IsStopping => _session is { IsStopping: true } || _userStop is not null;

    /// <summary>
    /// Brings the agent up once: Windows power and session events, the saved configuration, the
    /// queue counts, then the environment probe, the backend poll loop and a drain of whatever is
    /// already queued — startup is also crash recovery.
    /// </summary>
    internal void Start()
    {
        // Runs once; a disposed agent never starts.
        if (_started || _disposed)
        {
            return;
        }

        _started = true;
        _logger.Info(LogCategory, $"agent {Version} starting");

        // SystemEvents are static and hold these handlers, so Dispose must remove them or the
        // agent stays referenced.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionEnding += OnSessionEnding;

        ApplyConfiguration();
        RefreshQueue();

        // Not awaited; the three run concurrently.
        _ = RunEnvironmentProbeAsync();
        _ = RunBackendPollLoopAsync();
        _ = DrainQueueAsync();
    }

    /// <summary>
    /// Stops everything: the background loops are cancelled, a recording in flight is finished
    /// into the queue, and the watcher, session, devices, worker and client are released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before cancelling, so continuations that check _disposed stop early.
        _disposed = true;
        _shutdown.Cancel();

        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionEnding -= OnSessionEnding;

        // Blocks Dispose for up to FinalizeWait, and must come before the session is disposed.
        FinalizeInFlightRecording("the agent is shutting down");

        _guard.Cleanup("dispose the watcher", _watcher.Dispose);
        _guard.Cleanup("dispose the recording session", DisposeCurrentSession);
        _guard.Cleanup("dispose the graphics devices", () => _devices?.Dispose());
        _guard.Cleanup("dispose the upload worker", _uploads.Dispose);
        _guard.Cleanup("dispose the api client", _api.Dispose);
    }

    /// <summary>Runs <paramref name="action"/> on the dispatcher, behind the guard.</summary>
    private void Post(Action action)
    {
        // On the dispatcher the action runs at once. Otherwise it is queued and not awaited.
        if (_dispatcher.CheckAccess())
        {
            _guard.Run("dispatcher work", action);
            return;
        }

        _dispatcher.InvokeAsync(() => _guard.Run("dispatcher work", action));
    }

    /// <summary>
    /// Sweeps the windows now, off the UI thread, so a game that is already running is picked up
    /// without waiting for the watcher's next tick. With <paramref name="releaseHeldTarget"/>, a
    /// window the watcher still holds with nothing recording it is let go first, so the sweep
    /// acquires it afresh; a watcher just (re)started has announced whatever it holds.
    /// </summary>
    private void ReacquireNow(string reason, bool releaseHeldTarget = false)
    {
        _logger.Debug(LogCategory, "looking for the game now: " + reason);
        // Decided here, before the worker starts, so _session and the held target are read on the
        // calling thread.
        bool release = releaseHeldTarget && _session is null && _watcher.CurrentTarget is not null;
        _ = Task.Run(() => _guard.Run("sweep for the game: " + reason, () =>
        {
            if (!_disposed && _watcher.IsRunning)
            {
                if (release)
                {
                    _watcher.Start(Config.Target, adoptRunning: true);
                }
                else
                {
                    _watcher.PollOnce();
                }
            }
        }));
    }

    /// <summary>
    /// Stops the running recording and waits until its file is written, so sleep, sign-out or
    /// exit never leave it half-written. Callable from any thread.
    /// </summary>
    private void FinalizeInFlightRecording(string reason)
    {
        RecordingSession? session = _session;
        // A stop already in progress is not waited on here.
        if (session is null || session.IsStopping)
        {
            return;
        }

        _logger.Info(LogCategory, "finishing the recording in flight: " + reason);

        // Not disposed: a Finished that comes after the wait has given up must still find it.
        var written = new ManualResetEventSlim();
        // Subscribed before Stop, so a Finished raised during Stop itself is not missed.
        session.Finished += _ => written.Set();
        session.Stop(SessionEndReason.Shutdown, reason);

        // After a timeout shutdown continues anyway; only the warning records it.
        if (!written.Wait(FinalizeWait))
        {
            _logger.Warning(LogCategory,
                $"the recording was not written within {FinalizeWait.TotalSeconds:F0}s of the stop ({reason})");
        }
    }

    /// <summary>What the capture library reports for this machine, or null when the probe itself failed.</summary>
    private EnvironmentProbeResult? ProbeEnvironment() =>
        _guard.Run("probe the capture environment", () => EnvironmentProbeResult.Probe(_logger), null);

    /// <summary>
    /// Hands over to a staged, verified installer — only while the agent is still idle. The update is
    /// marked pending first, so the next start can tell whether it applied.
    /// </summary>
    private void ApplyUpdate(UpdateReadiness readiness)
    {
        // Checked again because the agent may have become busy since the idle check. A readiness
        // without a version or installer is not applied.
        if (!IsIdleForUpdate || readiness is not { Ready: true, Version: { } version, InstallerPath: { } installer })
        {
            _logger.Info(LogCategory, $"update {readiness.Version} not applied: the agent is no longer idle");
            return;
        }

        var store = new UpdateStateStore(AgentPaths.Updates, _logger);
        // Marked pending before the launch, so a failed or interrupted install shows up on the
        // next start.
        if (!store.Save(store.Load().WithPending(version, DateTimeOffset.UtcNow)))
        {
            _logger.Error(LogCategory, $"update {version} not applied: it could not be marked pending");
            return;
        }

        try
        {
            // Shell execute opens the installer as the desktop would. The process handle is
            // released at once and never waited on.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            // The pending marker stays, so the next check counts this as a failed attempt.
            _logger.Error(LogCategory, $"could not launch the installer for {version}", ex);
            return;
        }

        _logger.Info(LogCategory, $"installer for {version} launched; the agent quits so it can run");
        QuitRequested?.Invoke($"the installer for {version} is running");
    }
}
