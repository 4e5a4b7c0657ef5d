/*
 * Holds a pixel width and height, adds a derived orientation to its JSON, and converts to and from
 * text such as 1920x1080.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace DalneRen.GameLibrary.Core.Backend;

public sealed record ScreenResolution(
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height)
{
    /// <summary>
    /// Computed on each read and serialized as an extra field; a square size counts as landscape.
    /// </summary>
    [JsonPropertyName("orientation")]
    public string Orientation => Height > Width ? "portrait" : "landscape";

    public override string ToString()
        => $"{Width}x{Height}";

    public static bool TryParse(string? value, out ScreenResolution? resolution)
    {
        resolution = null;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        // With at most two parts, "1920x1080x2" leaves "1080x2" as the height, which fails to
        // parse; an uppercase X is not a separator.
        var parts = value.Split('x', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height)
            || width <= 0
            || height <= 0)
        {
            return false;
        }

        resolution = new ScreenResolution(width, height);
        return true;
    }
}
