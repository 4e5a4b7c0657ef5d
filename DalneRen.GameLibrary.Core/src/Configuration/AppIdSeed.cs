using System.IO;
using System.Linq;

namespace DalneRen.GameLibrary.Core.Configuration;

/// <summary>
/// One-shot appid override read from <c>appid.seed</c> in a given directory.
/// </summary>
public static class AppIdSeed
{
    public const string FileName = "appid.seed";

    private const int AppIdLength = 5;

    /// <summary>
    /// The seed's AppID, or null when the file is absent or malformed (treated the same:
    /// fall through to the next detection source).
    /// </summary>
    public static int? TryRead(string directory)
    {
        // Any I/O or path failure yields null, the same as a missing file.
        try
        {
            string path = Path.Combine(directory, FileName);
            if (!File.Exists(path)) return null;

            string text = File.ReadAllText(path).Trim();
            // Accepts exactly five ASCII digits with no leading zero, so the value always falls in
            // 10000 to 99999.
            if (text.Length != AppIdLength || text[0] == '0' ||
                !text.All(char.IsAsciiDigit))
            {
                return null;
            }

            // The length check keeps the value small enough that parsing cannot overflow;
            // NumberStyles.None also rejects signs and whitespace.
            return int.Parse(
                        text,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes the seed after the detection chain consumes it. Best effort: a leftover
    /// seed re-reads the same value next launch, so a failed delete is self-healing.
    /// </summary>
    public static void TryConsume(string directory)
    {
        try
        {
            File.Delete(Path.Combine(directory, FileName));
        }
        catch
        {
        }
    }
}
