using System.Text.Json.Serialization;
using DalneRen.GameLibrary.Core.Backend;

namespace DalneRen.GameLibrary.Core.Configuration;

public sealed record BackendSettings
{
    /// <summary>
    /// Blank or whitespace counts as unset. A non-blank value that fails the usability check is
    /// what BaseAddressWasRejected reports.
    /// </summary>
    public string BaseAddress { get; init; }

    public bool IsMainlandChina { get; init; }

    /// <summary>
    /// The URL every caller should actually use. Falls back to the compiled default for
    /// the caller's own region when <see cref="BaseAddress"/> is blank OR unusable (see
    /// <see cref="GameLibraryApiClient.IsUsableBaseAddress"/>).
    /// </summary>
    [JsonIgnore]
    public string EffectiveBaseAddress
    {
        get
        {
            return GetEffectiveBaseAddress();
        }
    }

    /// <summary>"config.json", "compiled default" or "mainland-china answer", depending on where <see cref="EffectiveBaseAddress"/> came from.</summary>
    [JsonIgnore]
    public string EffectiveBaseAddressSource =>
        GameLibraryApiClient.IsUsableBaseAddress(BaseAddress, out _)
            ? "config.json"
            : IsMainlandChina
                ? "mainland-china answer"
                : "compiled default";

    /// <summary>
    /// True when <see cref="BaseAddress"/> is non-empty but <see cref="EffectiveBaseAddress"/>
    /// fell back to the compiled default anyway — the config value was set but rejected.
    /// </summary>
    [JsonIgnore]
    public bool BaseAddressWasRejected =>
        !string.IsNullOrWhiteSpace(BaseAddress) && EffectiveBaseAddress != BaseAddress;

    /// <summary>
    /// The config value is used only when IsUsableBaseAddress accepts it. Otherwise the region flag
    /// picks one of the two compiled defaults. EffectiveBaseAddressSource repeats the same test to
    /// name the origin, so the two must change together.
    /// </summary>
    private string GetEffectiveBaseAddress()
    {
        return GameLibraryApiClient.IsUsableBaseAddress(BaseAddress, out _)
            ? BaseAddress
            : IsMainlandChina
                ? "https://sdk-recorder.recorder-backend-cn.example"
                : "https://sdk.recorder-backend.example";
    }
}
