namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// One top-level window observed in a polling snapshot. Carries only what the
/// selection and restore logic needs; the HWND itself is confined to the platform layer.
///
/// <para><b>Why multiple signals and not one:</b> Monster Hunter Wilds spawns three windows with the
/// same process, two of which are <c>"Monster Hunter: World"</c>, 200x200, meant for the Steam overlay.
/// Process name is the primary discriminator and the window list is not one -
/// <see cref="ExecutableName"/> exists for named-profile matching, and <see cref="ProcessId"/> plus
/// <see cref="ClientPixelCount"/> resolve ambiguity inside it.</para>
/// </summary>
public sealed record WindowInfo(
    nint Handle,
    uint ProcessId,
    string? ExecutableName,
    string Title,
    WindowRect Bounds,
    WindowSize ClientArea,
    bool IsVisible,
    bool IsMinimized,
    bool IsCloaked)
{
    /// <summary>
    /// Client (restored) area in pixels, the capture size the scaler is fitted to.
    /// </summary>
    public long ClientPixelCount => (long)ClientArea.Width * ClientArea.Height;

    /// <summary>
    /// Whether this window can produce frames: shown, not minimized, not cloaked, non-zero client
    /// area. Cloaked windows are excluded because composition stops for them.
    /// </summary>
    public bool IsViableTarget =>
        IsVisible &&
        !IsCloaked &&
        !IsMinimized &&
        ClientArea.Width > 0 &&
        ClientArea.Height > 0;

    /// <summary>
    /// Why this window cannot produce frames as it stands, or
    /// <see langword="null"/> when <see cref="IsViableTarget"/>. A single reason is reported in a fixed
    /// precedence - hidden, then minimized, then cloaked, then zero-sized - because that is how a
    /// reader will act on it; <see cref="IsViableTarget"/> remains the authority.
    /// </summary>
    public string? UncapturableReason =>
        !IsVisible ? "hidden"
        : IsMinimized ? "minimized"
        : IsCloaked ? "cloaked (another virtual desktop, or a suspended app)"
        : ClientArea.Width <= 0 || ClientArea.Height <= 0 ? "zero-sized"
        : null;
}
