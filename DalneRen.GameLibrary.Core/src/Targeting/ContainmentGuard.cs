namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// Decides whether a bound target window is still the window a capture or an input action
/// is meant for. Identity is re-proven at every action rather than trusted from the point of
/// binding.
/// </summary>
/// <remarks>
/// Pure by design. The decision lives here, where every failure mode and every edge is
/// testable without a window, a display, or a thread; reading the live state is the thin
/// <see cref="GuardSnapshotReader"/> edge beside it. Deterministic: no clock, no OS read, no
/// mutable state. THREADING: stateless and allocation-light, safe to call from any thread.
/// </remarks>
public static class ContainmentGuard
{
    /// <summary>
    /// Checks run in a fixed order and the first failure is the verdict. The window's existence,
    /// handle and executable are checked at every tier. Background returns after those. Other tiers
    /// must also pass the foreground, monitor and coverage checks.
    /// </summary>
    public static ContainmentVerdict Evaluate(
        CaptureTier tier,
        GuardSnapshot snapshot,
        string expectedExecutable,
        int monitorCoverageTolerancePixels = 2)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Checked for Background too, and first: a handle that no longer names a window
        // cannot be contained at any tier, and every later check presupposes a window.
        if (!snapshot.TargetWindowExists)
            return ContainmentVerdict.Violated(
                ContainmentViolation.TargetWindowGone,
                "target window no longer exists");

        // A zero handle is refused even when the snapshot reports the window as existing, because
        // a zero handle names no window.
        if (snapshot.TargetHandle == 0)
            return ContainmentVerdict.Violated(
                ContainmentViolation.TargetWindowGone,
                "target handle is zero");

        if (!ExecutableName.Matches(snapshot.TargetExecutableName, expectedExecutable))
        {
            // A window whose executable cannot be read is reported as "unreadable", not
            // with a fabricated name.
            var isUnreadable = string.IsNullOrWhiteSpace(snapshot.TargetExecutableName);
            var resolvesTo = isUnreadable ? "<unreadable>" : snapshot.TargetExecutableName!;
            return ContainmentVerdict.Violated(
                ContainmentViolation.ExecutableMismatch,
                $"handle now resolves to {resolvesTo}, expected {expectedExecutable}");
        }

        // Background reads the window's own surface, so foreground, monitor and coverage do not
        // matter for it.
        if (tier == CaptureTier.Background)
            return ContainmentVerdict.Contained;

        // Every later tier reads screen pixels, so anything in front of the target would end up in
        // the capture.
        if (snapshot.ForegroundHandle != snapshot.TargetHandle)
            return ContainmentVerdict.Violated(
                ContainmentViolation.TargetNotForeground,
                "target is no longer the foreground window, so other content may be on screen");

        // Handles are compared for equality, so a target that straddles a monitor boundary fails
        // whenever its reported monitor differs from the captured one.
        if (snapshot.TargetMonitorHandle != snapshot.CapturedMonitorHandle)
            return ContainmentVerdict.Violated(
                ContainmentViolation.MonitorChanged,
                "target moved to a different monitor than the one being captured");

        // Empty monitor bounds get their own message here, so a report never shows a 0x0 monitor
        // as if it were a coverage shortfall.
        if (snapshot.CapturedMonitorBounds.IsEmpty)
            return ContainmentVerdict.Violated(
                ContainmentViolation.TargetDoesNotCoverMonitor,
                "captured monitor reports empty bounds");

        // The tolerance goes straight to Covers and defaults to 2 pixels, the same default
        // CanEnterMonitorTier uses.
        if (!snapshot.TargetBounds.Covers(
            snapshot.CapturedMonitorBounds,
            monitorCoverageTolerancePixels))
        {
            var target = snapshot.TargetBounds;
            var monitor = snapshot.CapturedMonitorBounds;
            return ContainmentVerdict.Violated(
                ContainmentViolation.TargetDoesNotCoverMonitor,
                $"target {target.Width}x{target.Height} no longer covers " +
                $"monitor {monitor.Width}x{monitor.Height}");
        }

        return ContainmentVerdict.Contained;
    }

    /// <summary>
    /// True when a Background read must be replaced by the window's own window DC because
    /// an exclusive-fullscreen presentation is active for the target.
    /// </summary>
    public static bool WindowSurfaceIsStale(
        CaptureTier tier,
        GuardSnapshot snapshot,
        string expectedExecutable)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Only the Background tier reads the window's own surface.
        if (tier != CaptureTier.Background)
            return false;

        if (!snapshot.ExclusiveFullscreenActive)
            return false;

        // A dead or recycled handle already fails the verdict. Substitute only for a window
        // that is alive, current, and foreground.
        if (!snapshot.TargetWindowExists || snapshot.TargetHandle == 0)
            return false;

        if (!ExecutableName.Matches(
            snapshot.TargetExecutableName,
            expectedExecutable))
        {
            return false;
        }

        // Substitution happens only when the target is foreground, so the DC read shows the
        // fullscreen target and not some other window.
        return snapshot.ForegroundHandle == snapshot.TargetHandle;
    }

    /// <summary>
    /// True when the snapshot would be contained under the Monitor tier, so no capture can
    /// source pixels from a window that has stopped covering its monitor.
    /// </summary>
    public static bool CanEnterMonitorTier(
        GuardSnapshot snapshot,
        string expectedExecutable,
        int monitorCoverageTolerancePixels = 2)
    {
        // Entry uses the full Monitor-tier verdict, so the target must pass the identity,
        // foreground, monitor and coverage checks.
        return Evaluate(
            CaptureTier.Monitor,
            snapshot,
            expectedExecutable,
            monitorCoverageTolerancePixels).IsContained;
    }
}
