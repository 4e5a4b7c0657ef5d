using System.Globalization;

namespace DalneRen.GameLibrary.Core.Diagnostics;

/// <summary>
/// Formats a byte count as a short kilobyte/megabyte string — "640KB", "850.0MB" — for
/// operator-facing display. Shared so different surfaces never format differently. Uses
/// binary (1048576 = 1024²) magnitudes, InvariantCulture.
/// </summary>
public static class ByteSize
{
	private const long BytesPerMegabyte = 1024L * 1024;

	/// <summary>
	/// Like <see cref="Spaced"/> but with NO separator between the number and the unit –
	/// "850.0MB" rather than "850.0 MB" – for UI surfaces where a space reads as a word gap, not
	/// a unit separator.
	/// </summary>
	public static string Compact(long bytes) =>
		Format(bytes, separator: string.Empty);

	/// <summary>
	/// Formats <paramref name="bytes"/>: under a megabyte it rounds down to whole kilobytes
	/// ("640 KB"); otherwise one decimal of megabytes ("850.0 MB").
	/// </summary>
	public static string Spaced(long bytes) =>
		Format(bytes, separator: " ");

	private static string Format(long bytes, string separator)
	{
		// Clamp a (never-expected) negative so a stray underflow reads "0KB".
		var clamped = Math.Max(0L, bytes);

		// Exactly 1048576 bytes gives "1.0MB", while 1048575 gives "1023KB".
		if (clamped >= BytesPerMegabyte)
		{
			// F1 rounds, so 1572864 bytes gives "1.5MB".
			return string.Create(CultureInfo.InvariantCulture, $"{clamped / (double)BytesPerMegabyte:F1}{separator}MB");
		}

		// Integer division truncates, so 1023 bytes gives "0KB" and 655360 gives "640KB".
		return string.Create(CultureInfo.InvariantCulture, $"{clamped / 1024}{separator}KB");
	}
}
