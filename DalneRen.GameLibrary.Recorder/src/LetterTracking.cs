using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace DalneRen.GameLibrary.Recorder;

/// <summary>
/// Puts a small gap between the letters of a run of ASCII characters.
///
/// WPF has no letter spacing, so the tracking is spelled out in the run itself: the letters
/// joined by the hair space (U+200A).
///
/// <para>Only a run of two or more characters that are all ASCII is touched; anything else is
/// returned as it arrived.</para>
///
/// <para>This is presentation only and one way.</para>
/// </summary>
internal sealed class LetterTracking : IValueConverter
{
    private const char HairSpace = '\u200A';

    /// <summary>Joins the letters of an ASCII run; leaves anything else exactly as it arrived.</summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null becomes an empty string; a non-string or single character passes through unchanged,
        // having no gap to add.
        if (value is not string text || text.Length < 2)
        {
            return value ?? string.Empty;
        }

        // One hair space per gap: "REC" becomes five characters, R, hair space, E, hair space, C.
        return text.All(char.IsAscii)
            ? string.Join(HairSpace, text.ToCharArray())
            : text;
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture) =>
        throw new NotSupportedException("LetterTracking is presentation only and one-way by design.");
}
