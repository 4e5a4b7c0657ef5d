namespace DalneRen.GameLibrary.Core.Sessions;

/// <summary>
/// The narrow human bucket a <see cref="SessionState"/> is shown as: the window's state chip
/// and the tray icon each have one look per value.
/// </summary>
public enum UiState
{
	/// <summary>Nothing configured yet; the setup card is shown.</summary>
	Setup,

	/// <summary>Configured and waiting for the game.</summary>
	Ready,

	/// <summary>
	/// Also shown during TierProbe.
	/// </summary>
	Recording,
	Uploading,
	Paused,
	/// <summary>
	/// Also shown for any state without an explicit mapping.
	/// </summary>
	Error,
}
