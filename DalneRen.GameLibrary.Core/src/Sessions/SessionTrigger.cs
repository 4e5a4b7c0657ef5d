namespace DalneRen.GameLibrary.Core.Sessions;

/// <summary>
/// What can happen to a session; fed to <see cref="SessionStateMachine.Fire"/>.
/// </summary>
public enum SessionTrigger
{
	/// <summary>A usable target was saved.</summary>
	Configured,

	/// <summary>The configuration was cleared (signing out).</summary>
	Unconfigured,

	WatcherStarted,
	Paused,
	Resumed,
	TargetAcquired,

	/// <summary>The held window went away before a recording started.</summary>
	TargetLost,

	RecordingStarted,
	/// <summary>
	/// Comes from a timer the driver owns; accepted only in Recording, where it moves to TierProbe.
	/// </summary>
	NoFramesTimeout,

	/// <summary>The recording stopped: the game closed, or the stop was asked for.</summary>
	TargetClosed,

	/// <summary>
	/// Only Recording accepts it.
	/// </summary>
	ContainmentViolated,
	MonitorTierAccepted,
	MonitorTierRejected,
	FileQueued,

	/// <summary>The clip was under the minimum duration and was deleted.</summary>
	TooShort,

	UploadStarted,
	UploadSucceeded,
	/// <summary>
	/// Returns Uploading to Queued, not to Error.
	/// </summary>
	UploadFailed,
	FaultOccurred,

	/// <summary>A deliberate return to <see cref="SessionState.Armed"/>.</summary>
	Reset,
}
