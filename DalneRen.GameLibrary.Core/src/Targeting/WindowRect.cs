using System.Drawing;

namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// A screen rectangle in <strong>physical device pixels</strong> — the coordinate space
/// Windows Graphics Capture's <c>CaptureSize</c> / <c>Source</c> rect uses on a
/// PER_MONITOR_AWARE (V2) process. Deliberately GDI-free (plain ints, no
/// <see cref="Rectangle"/>) so the target-containment rules stay unit-testable without
/// the Windows capture pipeline. <see cref="WindowRect"/> wraps the Win32 output
/// (<c>GetWindowRect</c> / <c>DWMWA_EXTENDED_FRAME_BOUNDS</c> / the monitor work areas /
/// the virtual screen) into one of these at the native boundary.
/// </summary>
public readonly record struct WindowRect(int Left, int Top, int Right, int Bottom)
{
    /// <summary>Width in physical pixels; 0 or negative for an empty/invalid rect.</summary>
    public int Width => Right - Left;

    /// <summary>Height in physical pixels; 0 or negative for an empty/invalid rect.</summary>
    public int Height => Bottom - Top;

    /// <summary>True when the rect has no area (zero or negative width/height).</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// True when this rect fully encloses <paramref name="other"/> on every edge, with a
    /// little tolerance for DWM/GDI off-by-a-pixel reporting. Used to decide whether the
    /// target window still covers a monitor.
    /// </summary>
    public bool Covers(WindowRect other, int tolerancePixels = 2) =>
        Left <= other.Left + tolerancePixels &&
        Top <= other.Top + tolerancePixels &&
        Right >= other.Right - tolerancePixels &&
        Bottom >= other.Bottom - tolerancePixels;
}

/// <summary>A pixel size (width × height) in physical device pixels.</summary>
public readonly record struct WindowSize(int Width, int Height);
