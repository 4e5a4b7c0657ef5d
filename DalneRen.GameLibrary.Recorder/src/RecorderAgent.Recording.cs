/*
 * Ends a recording and re-arms the agent, with each step running on the dispatcher through Post.
 * When the watcher loses the game, OnTargetLost does one of two things. It stops a live session on
 * a worker thread, or it fires TargetLost for a window that was found but is not being recorded.
 * OnSessionFinished then files the finished recording. It deletes one shorter than the configured
 * minimum or enqueues it with its metadata. Then it clears the per-session fields, settles a
 * pending manual stop or re-arms, and starts a queue drain. DiscardFailedStart releases a session
 * that never started and deletes its partial file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DalneRen.GameLibrary.Capture;
using DalneRen.GameLibrary.Core.Configuration;
using DalneRen.GameLibrary.Core.Diagnostics;
using DalneRen.GameLibrary.Core.Sessions;
using DalneRen.GameLibrary.Core.Targeting;
using DalneRen.GameLibrary.Core.Upload;
using DalneRen.GameLibrary.Recorder.Localization;

namespace DalneRen.GameLibrary.Recorder;

/// <summary>
/// The end of a recording: the game going away, the file being filed, and the agent re-arming.
/// </summary>
internal sealed partial class RecorderAgent
{
    /// <summary>
    /// The watcher lost the game's window. A recording of it is finished (the game closed);
    /// otherwise a window that was found goes back to waiting.
    /// </summary>
    private void OnTargetLost(WindowInfo target)
    {
        Post(() =>
        {
            // Read once into a local, so the lambda handed to Task.Run keeps this session even if
            // _session is cleared before that lambda runs.
            RecordingSession? session = _session;
            // Matches only a live session that is not already stopping, so a second loss of the
            // window never stops it twice; a session already stopping falls through to the state
            // check.
            if (session is { IsStopping: false })
            {
                _logger.Info(LogCategory, $"{target.ExecutableName} went away; finishing its recording");
                // Stop runs on the thread pool, off the dispatcher, behind the guard, and the
                // returned task is discarded.
                _ = Task.Run(() => _guard.Run("stop the recording: the game closed",
                    () => session.Stop(SessionEndReason.TargetClosed, "the game's window went away")));
            }
            else if (_machine.State == SessionState.WindowFound)
            {
                _machine.Fire(SessionTrigger.TargetLost);
            }

            // Runs after either branch, and also when neither applied.
            Raise();
        });
    }

    /// <summary>
    /// Files a finished recording: too short ones are deleted (and their backend session closed),
    /// the rest are queued for upload — held when the tester chose to discard. Then a manual stop
    /// settles, or the agent re-arms, and the queue drains.
    /// </summary>
    private void OnSessionFinished(SessionOutcome outcome, string provisionalId, LiveSessionId liveSessionId,
        WindowInfo target, string? targetAppVersion, AppConfig config)
    {
        Post(() =>
        {
            // Fired first in every outcome; the too-short or queued triggers follow it.
            _machine.Fire(SessionTrigger.TargetClosed);

            RecordingResult recording = outcome.Recording;
            // Example: a 4.2 s recording against a 10 s minimum is too short and logs "4.2s …
            // under the 10s minimum"; one of exactly 10 s is kept, since the comparison is strict.
            bool tooShort = recording.Duration < config.Encoder.MinimumSessionDuration;
            QueuedRecording? queued = null;

            if (tooShort)
            {
                _logger.Info(LogCategory,
                    $"{provisionalId}: {recording.Duration.TotalSeconds:F1}s of {target.ExecutableName} is under the " +
                    $"{config.Encoder.MinimumSessionDuration.TotalSeconds:F0}s minimum; deleting it");
                // The file is deleted before TooShort and Reset move the machine on.
                _guard.Cleanup("delete the too-short recording", () => File.Delete(recording.FilePath));
                _machine.Fire(SessionTrigger.TooShort);
                _machine.Fire(SessionTrigger.Reset);

                // Only a recording that got a backend session id closes it; the close is not
                // awaited, so filing continues on the dispatcher.
                if (liveSessionId.Value is { } sessionId)
                {
                    _ = CloseDiscardedBackendSessionAsync(sessionId, provisionalId, outcome);
                }
            }
            else
            {
                // Enqueue returns null when the file could not be queued. A tester's discard still
                // queues the file, only marked Declined. RecordedAt falls back to now when no
                // start time was kept.
                queued = _queue.Enqueue(recording.FilePath, new QueuedRecording
                {
                    ProvisionalId = provisionalId,
                    RecordedAt = RecordingStartedAt ?? DateTimeOffset.Now,
                    Duration = recording.Duration,
                    FramesWritten = recording.FramesWritten,
                    FramesDropped = recording.FramesDropped,
                    FramesFaulted = outcome.FramesFaulted,
                    Encoder = recording.EncoderName,
                    CaptureTier = outcome.TierName,
                    CaptureResolution = recording.Resolution,
                    Reason = outcome.Reason.ToString(),
                    Finalized = recording.Finalized,
                    Declined = _userStop == UserStop.Discard,
                    AppId = config.EffectiveAppId,
                    GameName = config.EffectiveGameName,
                    DeveloperName = config.EffectiveDeveloperName,
                    GameId = config.EffectiveGameId,
                    AppVersion = targetAppVersion,
                    Email = config.WorkEmail,
                    AgentVersion = Version,
                    TargetFrameRate = config.EffectiveFrameRate,
                    BitrateBitsPerSecond = config.EffectiveBitrate,
                    SessionId = liveSessionId.Value,
                });

                // A failed enqueue faults the agent instead of firing FileQueued.
                if (queued is null)
                {
                    Fault(LocalizedMessage.Of("Recording_Failed"));
                }
                else
                {
                    _machine.Fire(SessionTrigger.FileQueued);
                }
            }

            // Called after both branches; queued is null both for a deleted short recording and
            // for a failed enqueue, which is why tooShort is passed alongside it.
            AdoptFragmentedIfPlainFinaliseFailed(outcome, tooShort, queued);

            // Per-session state is cleared before any stop settles, so from here IsStopping
            // depends only on _userStop, and FinalizeInFlightRecording finds no session to stop.
            DisposeCurrentSession();
            _session = null;
            _sessionFile = null;
            RecordingStartedAt = null;
            StampSessionId(null);

            if (_userStop is { } stop)
            {
                // Cleared before the event, so handlers already see IsStopping as false.
                _userStop = null;
                UserStopCompleted?.Invoke(stop);

                // Any stop other than Upload, Discard included, settles as a discard.
                if (stop == UserStop.Upload)
                {
                    SettleUpload();
                }
                else
                {
                    SettleDiscard();
                }
            }
            else
            {
                // With no manual stop the agent re-arms, and a reconfiguration flagged while the
                // session was live is applied now; the flag is cleared before applying.
                ReleaseQueuedSession();

                if (_pendingReconfigure)
                {
                    _pendingReconfigure = false;
                    ApplyConfiguration();
                }
            }

            RefreshQueue();
            // Not awaited: if a drain is already running, the new item joins its chain instead of
            // starting another drain.
            _ = DrainQueueAsync();
            Raise();
        });
    }

    /// <summary>A recording that failed to start: its session is released and its partial file deleted.</summary>
    private void DiscardFailedStart(RecordingSession? session, string file)
    {
        // session may be null, in which case only the partial file is deleted; the session is
        // released before its file is deleted, each in its own cleanup call.
        _guard.Cleanup("dispose the session that failed to start", () => session?.Dispose());
        _guard.Cleanup("delete the partial recording", () => File.Delete(file));
    }
}
