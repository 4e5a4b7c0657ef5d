namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// Which check of <see cref="ContainmentGuard.Evaluate"/> failed.
/// </summary>
public enum ContainmentViolation
{
    /// <summary>
    /// No check failed; the hold on the target stands.
    /// </summary>
    None,
    TargetWindowGone,
    ExecutableMismatch,
    TargetNotForeground,
    MonitorChanged,
    TargetDoesNotCoverMonitor,
}
