namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// One plain-data observation for the containment guard: pure data in and pure data out.
/// Window geometry is the supervisor's own <see cref="WindowRect"/> type.
/// </summary>
/// <param name="TargetIsMinimized">Whether the target window is minimized.</param>
/// <param name="TargetIsDormant">Whether the target window is dormant.</param>
public sealed record GuardSnapshot(
    bool TargetWindowExists,
    nint TargetHandle,
    nint ForegroundHandle,
    string TargetExecutableName,
    WindowRect TargetBounds,
    nint TargetMonitorHandle,
    nint CapturedMonitorHandle,
    WindowRect CapturedMonitorBounds,
    bool ExclusiveFullscreenActive = false,
    bool TargetIsMinimized = false,
    bool TargetIsDormant = false);

/// <summary>The containment guard's conclusion for one snapshot.</summary>
/// <param name="Violation">
/// Which observation failed.
/// </param>
/// <param name="Detail">Diagnostics for the violation; null when contained.</param>
public sealed record ContainmentVerdict(
    bool IsContained,
    ContainmentViolation Violation,
    string Detail)
{
    /// <summary>
    /// One shared instance serves every contained result, since records are immutable. Detail is
    /// null here, as the parameter documentation promises.
    /// </summary>
    internal static readonly ContainmentVerdict Contained = new(
        true,
        ContainmentViolation.None,
        null);

    /// <summary>
    /// This is the only factory for a failed verdict, so IsContained is always false and the caller
    /// supplies the violation and its diagnostics.
    /// </summary>
    internal static ContainmentVerdict Violated(ContainmentViolation violation, string detail) =>
        new(false, violation, detail);
}
