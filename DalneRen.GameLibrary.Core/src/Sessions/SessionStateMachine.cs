using DalneRen.GameLibrary.Core.Diagnostics;

namespace DalneRen.GameLibrary.Core.Sessions;

/// <summary>
/// One state-machine transition, broadcast to the <see cref="SessionStateMachine.Transitioned"/>
/// observers by whoever owns the session.
/// </summary>
public sealed record SessionTransition(
	SessionState From,
	SessionTrigger Trigger,
	SessionState To,
	bool Accepted)
{
	/// <summary>
	/// A rejected transition prints no target state, since its To always equals From.
	/// </summary>
	public override string ToString() => Accepted
		? $"{From} --{Trigger}--> {To}"
		: $"{From} --{Trigger}--> REJECTED";
}

/// <summary>
/// The session lifecycle as data: a current <see cref="State"/>, and a table of
/// <c>(state, trigger) → next state</c>. The table is <see langword="private static"/> —
/// no instance can mutate it — and any (state, trigger) pair not in the table is a no-op
/// (the state is unchanged and the transition is reported rejected).
///
/// This is deliberately pure: it touches no timers, no threads, no I/O. Timeouts are just
/// timers that feed a trigger (such as <see cref="SessionTrigger.NoFramesTimeout"/> in
/// <see cref="SessionState.Recording"/>) and are owned by whoever drives the machine — FSMs with
/// timers inside them are untestable FSMs.
///
/// Signing out (<see cref="SessionTrigger.Unconfigured"/>) is accepted from every configured
/// state. <see cref="SessionState.Error"/> is only entered through
/// <see cref="SessionTrigger.FaultOccurred"/> or <see cref="SessionTrigger.MonitorTierRejected"/>,
/// and <see cref="SessionState.Discarded"/>, <see cref="SessionState.Done"/> and
/// <see cref="SessionState.Error"/> are left only through a deliberate
/// <see cref="SessionTrigger.Reset"/> (or a sign-out).
/// </summary>
public sealed class SessionStateMachine
{
	/// <summary>
	/// Category tag on every line this machine logs, accepted or rejected.
	/// </summary>
	private const string LogCategory = "session";

	private readonly ILogger _logger;

	/// <summary>
	/// Any state may be given as the start; no transition is fired or logged for it, and
	/// Transitioned is not raised here.
	/// </summary>
	public SessionStateMachine(SessionState initial = SessionState.Unconfigured, ILogger? logger = null)
	{
		State = initial;
		// NullLogger stands in, so _logger is never null and the log calls below need no check.
		_logger = logger ?? NullLogger.Instance;
	}

	/// <summary>Current machine state.</summary>
	public SessionState State { get; private set; }

	/// <summary>Fires once per <see cref="Fire"/> call whose transition was accepted; rejected triggers do not raise it.</summary>
	public event Action<SessionTransition>? Transitioned;

	/// <summary>The UI translation of <see cref="State"/>.</summary>
	public UiState Ui => ToUiState(State);

	/// <summary>True while a recording is physically in progress.</summary>
	public bool IsCapturing => IsCapturingState(State);

	/// <summary>
	/// Fires one trigger. If the (<see cref="State"/>, <paramref name="trigger"/>) pair has no
	/// transition, nothing changes and the returned <see cref="SessionTransition.Accepted"/> is
	/// <see langword="false"/> (with <see cref="SessionTransition.From"/> == <see cref="SessionTransition.To"/>
	/// == the unchanged <see cref="State"/>, and <see cref="Transitioned"/> is NOT raised — it only
	/// fires on accepted transitions). The rejection is logged at debug, so an ignored
	/// trigger is visible in diagnostics rather than silently swallowed.
	/// </summary>
	public SessionTransition Fire(SessionTrigger trigger)
	{
		// Read once: the lookup and the returned transition both use this value, even if an
		// observer fires again later.
		var from = State;

		// A null from Next means the pair has no row. That includes Unconfigured fired while
		// already Unconfigured: the Unconfigured catch-all row comes before the sign-out row, and
		// the first matching row wins.
		if (Next(from, trigger) is not { } to)
		{
			// Logged through ILogger (debug level) rather than silently discarded, but NEVER
			// escalated to Error — rejecting one trigger is expected and harmless
			// (e.g. a Reset arriving while already Idle, or TargetClosed landing after the
			// session already moved on), not a fault.
			_logger.Debug(LogCategory, $"ignored {trigger} in state {from}");
			// Example: Reset fired in Idle returns "Idle --Reset--> REJECTED" and leaves State at
			// Idle.
			return new SessionTransition(from, trigger, from, Accepted: false);
		}

		// State changes before any observer runs, so an observer that reads State sees the new
		// value. A self-loop such as Reset in Armed is still accepted and still raises
		// Transitioned.
		State = to;
		// One instance goes to the log, to every observer and back to the caller.
		var transition = new SessionTransition(from, trigger, to, Accepted: true);
		// Logged before observers run, so this line comes ahead of anything an observer logs.
		_logger.Info(LogCategory, transition.ToString());

		// An observer throwing must not unwind the caller, nor block the other
		// observers queued behind it.
		foreach (var observer in Transitioned?.GetInvocationList() ?? [])
		{
			// GetInvocationList copies the subscriber list, so subscribing or unsubscribing inside
			// an observer does not change this round. The cast holds because only
			// Action<SessionTransition> handlers can be added to the event. An observer that calls
			// Fire runs the nested transition to completion before the remaining observers are
			// called, and those still receive this older transition.
			Guarded.Run(_logger, LogCategory, $"Transitioned observer for {transition}",
				() => ((Action<SessionTransition>)observer)(transition));
		}
		// Returned whatever the observers did; State has already moved.
		return transition;
	}

	/// <summary>Whether <paramref name="trigger"/> would be accepted in the current <see cref="State"/>.</summary>
	public bool CanFire(SessionTrigger trigger) => Next(State, trigger) is not null;

	/// <summary>
	/// The transition table itself, as one static arrow switch.
	/// </summary>
	private static SessionState? Next(SessionState state, SessionTrigger trigger) => (state, trigger) switch
	{
		// --- Unconfigured ---
		(SessionState.Unconfigured, SessionTrigger.Configured) => SessionState.Idle,
		(SessionState.Unconfigured, _) => null,

		// Sign OUT from any configured state: nothing new may arm.
		(_, SessionTrigger.Unconfigured) => SessionState.Unconfigured,

		// --- Idle ---
		(SessionState.Idle, SessionTrigger.WatcherStarted) => SessionState.Armed,

		// --- Armed ---
		(SessionState.Armed, SessionTrigger.Paused) => SessionState.Paused,
		(SessionState.Armed, SessionTrigger.TargetAcquired) => SessionState.WindowFound,
		(SessionState.Armed, SessionTrigger.Reset) => SessionState.Armed,

		// --- WindowFound ---
		(SessionState.WindowFound, SessionTrigger.Paused) => SessionState.Paused,
		(SessionState.WindowFound, SessionTrigger.TargetLost) => SessionState.Armed,
		(SessionState.WindowFound, SessionTrigger.RecordingStarted) => SessionState.Recording,
		(SessionState.WindowFound, SessionTrigger.FaultOccurred) => SessionState.Error,

		// --- Paused ---
		(SessionState.Paused, SessionTrigger.Resumed) => SessionState.Armed,

		// --- Recording ---
		(SessionState.Recording, SessionTrigger.NoFramesTimeout) => SessionState.TierProbe,
		(SessionState.Recording, SessionTrigger.TargetClosed) => SessionState.Finalizing,
		// The target stopped filling its monitor (alt-tab, dialog, spawned
		// window) — finalize what we have, never re-point onto something else.
		(SessionState.Recording, SessionTrigger.ContainmentViolated) => SessionState.Finalizing,
		(SessionState.Recording, SessionTrigger.FaultOccurred) => SessionState.Error,

		// --- TierProbe ---
		(SessionState.TierProbe, SessionTrigger.MonitorTierAccepted) => SessionState.Recording,
		(SessionState.TierProbe, SessionTrigger.MonitorTierRejected) => SessionState.Error,
		(SessionState.TierProbe, SessionTrigger.TargetClosed) => SessionState.Finalizing,
		(SessionState.TierProbe, SessionTrigger.FaultOccurred) => SessionState.Error,

		// --- Finalizing ---
		(SessionState.Finalizing, SessionTrigger.FileQueued) => SessionState.Queued,
		(SessionState.Finalizing, SessionTrigger.TooShort) => SessionState.Discarded,
		(SessionState.Finalizing, SessionTrigger.FaultOccurred) => SessionState.Error,

		// --- Queued ---
		(SessionState.Queued, SessionTrigger.UploadStarted) => SessionState.Uploading,
		(SessionState.Queued, SessionTrigger.TargetAcquired) => SessionState.WindowFound,
		(SessionState.Queued, SessionTrigger.FaultOccurred) => SessionState.Error,
		(SessionState.Queued, SessionTrigger.Reset) => SessionState.Armed,

		// --- Uploading ---
		// TargetAcquired (match found again during an upload) switches back for the next
		// session WITHOUT waiting for the upload — uploads are I/O-bound, capture never
		// blocks on them. The upload keeps running in the background.
		//
		// Reset is the escalated-failure recovery edge: a session whose upload exhausted its
		// retries is re-armed so the client heals on its own when the network comes back.
		(SessionState.Uploading, SessionTrigger.TargetAcquired) => SessionState.WindowFound,
		(SessionState.Uploading, SessionTrigger.FaultOccurred) => SessionState.Error,
		(SessionState.Uploading, SessionTrigger.UploadSucceeded) => SessionState.Done,
		(SessionState.Uploading, SessionTrigger.UploadFailed) => SessionState.Queued,
		(SessionState.Uploading, SessionTrigger.Reset) => SessionState.Armed,

		// --- Discarded / Done / Error (only a deliberate Reset leaves) ---
		(SessionState.Discarded, SessionTrigger.Reset) => SessionState.Armed,
		(SessionState.Done, SessionTrigger.Reset) => SessionState.Armed,
		(SessionState.Error, SessionTrigger.Reset) => SessionState.Armed,

		_ => null,
	};

	/// <summary>
	/// Maps a <see cref="SessionState"/> to its narrow human bucket. Any state without an
	/// explicit row reads as an error.
	/// </summary>
	public static UiState ToUiState(SessionState state) => state switch
	{
		SessionState.Unconfigured => UiState.Setup,
		SessionState.Idle or SessionState.Armed or SessionState.Finalizing
			or SessionState.Discarded or SessionState.Queued or SessionState.Done
			or SessionState.WindowFound => UiState.Ready,
		SessionState.Recording or SessionState.TierProbe => UiState.Recording,
		SessionState.Uploading => UiState.Uploading,
		SessionState.Paused => UiState.Paused,
		SessionState.Error => UiState.Error,
		_ => UiState.Error,
	};

	/// <summary>True for the two states where a recording is physically running.</summary>
	public static bool IsCapturingState(SessionState state) =>
		state is SessionState.Recording or SessionState.TierProbe;

	/// <summary>
	/// True for states with nothing left in flight — the watcher may exit and the session
	/// rests until an explicit Reset.
	/// </summary>
	public static bool IsTerminalState(SessionState state) =>
		state is SessionState.Discarded or SessionState.Done or SessionState.Error;

	/// <summary>
	/// True for states in which a host app may be killed outright without destroying something
	/// the next launch could not recover. It lives here, next to the rest of the pure state
	/// classification, so the branches stay unit-testable.
	///
	/// <para>
	/// Safe-to-interrupt means: nothing lost when the process is killed now. That is
	/// <see cref="IsTerminalState"/>, plus the states where nothing is recording:
	/// <see cref="SessionState.Unconfigured"/>/<see cref="SessionState.Idle"/>/
	/// <see cref="SessionState.Armed"/> (not recording yet) and
	/// <see cref="SessionState.Paused"/> (not recording). Every other state has something in
	/// flight: <see cref="SessionState.WindowFound"/>/<see cref="SessionState.Recording"/>/
	/// <see cref="SessionState.TierProbe"/> (live recording), <see cref="SessionState.Finalizing"/>
	/// (folding the buffer), <see cref="SessionState.Queued"/> (a clip that so far exists only on
	/// disk) and <see cref="SessionState.Uploading"/> (upload in flight).
	/// </para>
	/// </summary>
	public static bool IsSafeToInterrupt(SessionState state) => state switch
	{
		SessionState.Unconfigured or SessionState.Idle or SessionState.Armed
			or SessionState.Paused
			or SessionState.Discarded or SessionState.Done or SessionState.Error => true,
		SessionState.WindowFound or SessionState.Recording or SessionState.TierProbe
			or SessionState.Finalizing or SessionState.Queued or SessionState.Uploading => false,
		_ => false,
	};
}
