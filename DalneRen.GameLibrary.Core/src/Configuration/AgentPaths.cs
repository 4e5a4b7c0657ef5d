namespace DalneRen.GameLibrary.Core.Configuration;

/// <summary>
/// Well-known per-user locations shared by the application's components, so
/// none of them has to thread paths through to the others.
/// </summary>
public static class AgentPaths
{
    // LocalAppData, not ProgramData: per-user config and logs need no elevation
    // and stay isolated on shared machines.
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "zalreMex",
        "GameLibrary");

    /// <summary>
    /// These paths are only composed, once, on first use of the class. Nothing here creates the
    /// directories, so a writer must create them first.
    /// </summary>
    public static string Logs { get; } = Path.Combine(Root, "logs");

    public static string Recordings { get; } = Path.Combine(Root, "recordings");

    public static string Queue { get; } = Path.Combine(Root, "queue");

    public static string Updates { get; } = Path.Combine(Root, "updates");
}
