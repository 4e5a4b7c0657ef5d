namespace DalneRen.GameLibrary.Core.Sessions;

/// <summary>
/// Where a recording session is in its lifecycle; <see cref="SessionStateMachine"/> holds the
/// transitions between them.
/// </summary>
public enum SessionState
{
	/// <summary>No usable target is configured; nothing may arm.</summary>
	Unconfigured,

	/// <summary>Configured, the watcher not yet armed.</summary>
	Idle,

	/// <summary>The watcher is looking for the game's window; the re-armable rest state.</summary>
	Armed,

	/// <summary>The game's window is held and a recording is being opened on it.</summary>
	WindowFound,

	/// <summary>The tester asked the agent to stop watching.</summary>
	Paused,

	/// <summary>
	/// Frames are being captured; left for TierProbe on NoFramesTimeout, or for Finalizing on
	/// TargetClosed or ContainmentViolated.
	/// </summary>
	Recording,

	/// <summary>No frames arrived; deciding whether the monitor tier may take over.</summary>
	TierProbe,

	/// <summary>The recording is being closed into its file.</summary>
	Finalizing,

	/// <summary>The file is in the upload queue.</summary>
	Queued,

	/// <summary>
	/// A TargetAcquired here starts the next session while this upload continues.
	/// </summary>
	Uploading,

	/// <summary>The recording was thrown away (too short to keep).</summary>
	Discarded,

	Done,

	Error,
}
