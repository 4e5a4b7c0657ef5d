namespace DalneRen.GameLibrary.Core.Update;

/// <summary>
/// What a check found: whether a verified installer for a newer <see cref="Version"/> is staged
/// at <see cref="InstallerPath"/>, ready to be marked pending and launched.
/// </summary>
public sealed record UpdateReadiness(bool Ready, string? Version = null, string? InstallerPath = null)
{
    /// <summary>
    /// A single shared instance; the record is immutable, so every failed check can return it.
    /// </summary>
    public static UpdateReadiness NotReady { get; } = new(false);
}
