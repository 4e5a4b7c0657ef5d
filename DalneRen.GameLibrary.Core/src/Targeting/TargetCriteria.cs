using System.Text.Json.Serialization;

namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// How to find the one window a session is about.
/// </summary>
/// <remarks>
/// This is a candidate locator: once a window has been found with it, the window handle is
/// the identity that later checks verify against.
///
/// PREFER <see cref="ProcessName"/>. A window's title often changes while the game runs, so
/// a title-only criterion is usable but weak: <see cref="IsStrong"/> is false for it.
/// </remarks>
public sealed record TargetCriteria(string? ProcessName, string? TitlePattern = null)
{
    /// <summary>
    /// The derived flags are computed from the two fields and left out of the JSON, so a stored
    /// criterion holds only the names.
    /// </summary>
    [JsonIgnore]
    public bool IsUsable =>
        !string.IsNullOrWhiteSpace(ProcessName)
        || !string.IsNullOrWhiteSpace(TitlePattern);

    /// <summary>
    /// True when the process is pinned. Usable is not the same bar: a title-only criterion is
    /// usable but weak.
    /// </summary>
    [JsonIgnore]
    public bool IsStrong => !string.IsNullOrWhiteSpace(ProcessName);

    /// <summary>
    /// The switch tests only for null. Empty or whitespace values are printed as set, and only a
    /// null process name is marked WEAK.
    /// </summary>
    public override string ToString() =>
        (ProcessName, TitlePattern) switch
        {
            (not null, not null) => $"exe=\"{ProcessName}\" title~\"{TitlePattern}\"",
            (not null, null) => $"exe=\"{ProcessName}\"",
            (null, not null) => $"title~\"{TitlePattern}\" (WEAK: no exe)",
            _ => "(no criteria)",
        };
}
