namespace DalneRen.GameLibrary.Core.Targeting;

/// <summary>
/// Executable-name comparison for containment checks, kept pure so the rule is testable
/// without a process.
/// </summary>
public static class ExecutableName
{
    /// <summary>
    /// True when both names identify the same executable. Comparison is case-insensitive and
    /// ignores any directory, since Windows file names are case-insensitive and callers differ
    /// in what they store.
    /// </summary>
    /// <remarks>
    /// A trailing ".exe" does not have to agree: "foo.exe" and "foo" match. Any other
    /// extension is compared as part of the name.
    /// </remarks>
    public static bool Matches(string? actual, string expected)
    {
        // A null or whitespace name on either side never matches, even when both sides are blank.
        if (string.IsNullOrWhiteSpace(actual) || string.IsNullOrWhiteSpace(expected))
            return false;

        var actualFile = SafeFileName(actual);
        var expectedFile = SafeFileName(expected);

        // A value that reduces to nothing is refused for both sides rather than compared as
        // the empty string, which would otherwise make two garbage names match each other.
        if (actualFile.Length == 0 || expectedFile.Length == 0)
            return false;

        // The directory is dropped first, then ".exe" is stripped. For example, "C:\Games\Foo.EXE"
        // reduces to "Foo.EXE" and then "Foo", which matches "foo".
        return string.Equals(actualFile, expectedFile, StringComparison.OrdinalIgnoreCase)
            || string.Equals(StripExe(actualFile), StripExe(expectedFile), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reduces a name to its file name without letting a malformed value escape and take the
    /// verdict with it.
    /// </summary>
    /// <remarks>
    /// Should Path.GetFileName reject the value, the text after the last separator is used
    /// instead, so the containment decision never crashes on such a value.
    /// </remarks>
    private static string SafeFileName(string value)
    {
        // Surrounding quotes are removed first. A quoted path would otherwise leave a trailing
        // quote on the file name, and it would never match.
        var trimmed = value.Trim().Trim('"');

        try
        {
            return Path.GetFileName(trimmed);
        }
        catch (ArgumentException)
        {
            // Both separators are honoured so the fallback reduces Windows and forward-slash paths
            // alike.
            var separator = trimmed.LastIndexOfAny(['\\', '/']);
            return separator < 0 ? trimmed : trimmed[(separator + 1)..];
        }
    }

    private static string StripExe(string value)
    {
        // Only a final ".exe" of any case is removed, four characters, so "foo.exe" becomes "foo"
        // and "foo.dll" stays as it is.
        return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? value[..^4]
            : value;
    }
}
