using System.Globalization;

namespace DalneRen.GameLibrary.Core.Update;

/// <summary>
/// A plain numeric version, <c>major[.minor[.build[.revision]]]</c>, as the backend names
/// releases and the agent names itself. Missing parts read as zero, so <c>1.2</c> and
/// <c>1.2.0</c> are the same release.
/// </summary>
public sealed class AgentVersion : IComparable<AgentVersion>
{
    private const int MaxParts = 4;

    private readonly int[] _parts;

    private AgentVersion(int[] parts) => _parts = parts;

    /// <summary>
    /// Reads <paramref name="value"/>; false for anything but one to four dot-separated runs of
    /// digits (no prefix, suffix or pre-release tag: those cannot be ordered safely).
    /// </summary>
    public static bool TryParse(string? value, out AgentVersion version)
    {
        version = null!;
        // Surrounding whitespace is tolerated. An empty string splits into one empty piece, which
        // fails below, and five or more pieces fail here.
        var pieces = value?.Trim().Split('.');
        if (pieces is null || pieces.Length > MaxParts)
        {
            return false;
        }

        // Slots not filled stay 0, so "1.2" parses to the same parts as "1.2.0".
        var parts = new int[MaxParts];
        for (var i = 0; i < pieces.Length; i++)
        {
            // The digit check rejects signs, spaces and non-ASCII digits. TryParse then rejects
            // runs past int.MaxValue, such as "99999999999".
            if (pieces[i].Length == 0
                || !pieces[i].All(char.IsAsciiDigit)
                || !int.TryParse(pieces[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i]))
            {
                return false;
            }
        }

        version = new AgentVersion(parts);
        return true;
    }

    public int CompareTo(AgentVersion? other)
    {
        if (other is null)
        {
            // Null sorts below every version.
            return 1;
        }

        for (var i = 0; i < MaxParts; i++)
        {
            var order = _parts[i].CompareTo(other._parts[i]);
            if (order != 0)
            {
                return order;
            }
        }

        return 0;
    }
}
