namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// Where a capture takes its pixels from.
/// </summary>
public enum CaptureTier
{
    /// <summary>The window's own surface: whatever covers it on screen is never captured.</summary>
    Background,

    /// <summary>The whole monitor, allowed only while the target covers it in the foreground.</summary>
    Monitor,
}
