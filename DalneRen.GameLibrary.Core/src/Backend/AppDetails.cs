using System.Text.Json;
using System.Text.Json.Nodes;
using DalneRen.GameLibrary.Core.Targeting;

namespace DalneRen.GameLibrary.Core.Backend;

/// <summary>
/// Everything the service needs from the backend in one request: the app's
/// identity plus the Windows process that denotes it.
/// </summary>
public sealed record AppDetails(
    int AppId,
    string GameName,
    string DeveloperName,
    string GameId,
    WindowsTargetDescriptor? WindowsTarget,
    int? Fps = null,
    int? Bitrate = null);

/// <summary>
/// What the backend says a Windows build looks like: its process name, an
/// optional launcher process and an optional window-title pattern.
/// </summary>
public sealed record WindowsTargetDescriptor(
    string ProcessName,
    string? LauncherProcessName = null,
    string? WindowTitlePattern = null)
{
    /// <summary>A descriptor with no usable process name is not a target at all.</summary>
    public bool IsUsable => !string.IsNullOrWhiteSpace(ProcessName);

    /// <summary>Convert to the targeting layer's criteria.</summary>
    public TargetCriteria ToCriteria() =>
        new(ProcessName, WindowTitlePattern);

    /// <summary>
    /// Read the descriptor out of an app's <c>extraPayload</c>, stored as
    /// <c>{ "windows": { "processName": ..., "launcherProcessName": ..., "windowTitlePattern": ... } }</c>.
    /// </summary>
    public static WindowsTargetDescriptor? FromExtraPayload(JsonNode? extraPayload)
    {
        var windows = extraPayload?["windows"];
        // Both a null payload and an absent "windows" key end here through the null-conditional
        // index.
        if (windows is null) return null;

        try
        {
            // A missing processName becomes empty, so IsUsable rejects it. A non-string value
            // makes GetValue throw, which the catch turns into null.
            var descriptor = new WindowsTargetDescriptor(
                ProcessName: windows["processName"]?.GetValue<string>() ?? string.Empty,
                LauncherProcessName: windows["launcherProcessName"]?.GetValue<string>(),
                WindowTitlePattern: windows["windowTitlePattern"]?.GetValue<string>());

            // Whitespace-only names are dropped too, so any descriptor returned here always has a
            // usable ProcessName.
            return descriptor.IsUsable ? descriptor : null;
        }
        catch (Exception)
        {
            // Malformed payload: treat as no descriptor rather than failing the
            // whole details fetch over an optional sub-object.
            return null;
        }
    }
}
