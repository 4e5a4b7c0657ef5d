using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace DalneRen.GameLibrary.Recorder.Localization;

/// <summary>
/// Decides which language the agent shows, before any window is built.
/// </summary>
/// <remarks>
/// The language follows Windows unless a <c>--lang</c> switch or an environment variable overrides it. The override exists for testing
/// text lengths without switching Windows to another language. It is a launch switch rather than a persisted setting on purpose: a
/// stored choice would outlive the test that made it.
/// </remarks>
internal static class AppCulture
{
    /// <summary>
    /// Set once the WPF languages are in place, so the metadata is only overridden the first time.
    /// </summary>
    private static bool _wpfLanguageApplied;

    /// <summary>The environment variable read when no <c>--lang</c> switch is given.</summary>
    private const string LanguageVariable = "DALNEREN_LANG";

    /// <summary>
    /// Call before the first window is built. Every path calls ApplyWpfLanguage exactly once, so
    /// the WPF language always matches the returned culture.
    /// </summary>
    internal static Choice Apply(string[] args)
    {
        // The switch wins over the environment variable. An empty "--lang=" gives an empty string
        // rather than null, so the variable is not consulted and the display language is kept.
        string? requested = ReadSwitch(args) ?? Environment.GetEnvironmentVariable(LanguageVariable);
        // Reports "--lang" even when the switch was written as "/lang" or "lang=fr".
        string source = ReadSwitch(args) is not null ? "--lang" : LanguageVariable;

        // A value of only spaces counts as no override.
        if (string.IsNullOrWhiteSpace(requested))
        {
            // No override, and nothing to change: the current UI culture is already the Windows display language.
            ApplyWpfLanguage();
            return new Choice(CultureInfo.CurrentUICulture, "the Windows display language", Problem: null);
        }

        CultureInfo culture;
        try
        {
            // An unknown name throws CultureNotFoundException, which is caught below.
            culture = CultureInfo.GetCultureInfo(requested.Trim());
        }
        catch (CultureNotFoundException)
        {
            // A bad override must not stop the agent: it falls back to the display language and reports the problem.
            ApplyWpfLanguage();
            return new Choice(
                CultureInfo.CurrentUICulture,
                "the Windows display language",
                Problem: $"{source} asked for '{requested}', which is not a culture this machine knows");
        }

        // Both the current thread and the defaults for later threads are set, so background work
        // formats text the same way. CurrentCulture changes too, so numbers and dates follow the
        // override.
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;

        // Runs after the assignments because it reads CurrentUICulture.
        ApplyWpfLanguage();
        return new Choice(culture, source, Problem: null);
    }

    /// <summary>
    /// Carries the chosen culture into the default <c>Language</c> of every WPF element.
    /// </summary>
    private static void ApplyWpfLanguage()
    {
        // OverrideMetadata throws if called twice for the same type, so the flag keeps it to the
        // first call.
        if (_wpfLanguageApplied) return;
        _wpfLanguageApplied = true;

        // Must run before the first Window is constructed.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag)));
    }

    /// <summary>
    /// The language chosen for this run, where the choice came from, and any problem with an override.
    /// </summary>
    internal readonly record struct Choice(CultureInfo Culture, string Source, string? Problem);

    /// <summary>
    /// The agent's UI font with the script faces the active culture needs behind it.
    /// </summary>
    internal static string UiFontChain => "pack://application:,,,/Assets/Fonts/#DM Sans" + FontFallback();

    /// <summary>
    /// The monospaced face for the agent's figures and short status labels, with the same fallbacks behind it.
    /// </summary>
    internal static string FigureFontChain => "pack://application:,,,/Assets/Fonts/#DM Mono" + FontFallback();

    /// <summary>
    /// Font families to prefer for the non-Latin writing systems, in order.
    /// </summary>
    /// <remarks>
    /// Only ever named after the bundled face, so the bundled face still wins wherever it does have the glyph.
    /// </remarks>
    private static string FontFallback()
    {
        // Read on every call, so a font chain fetched before Apply would follow the Windows
        // language.
        CultureInfo culture = CultureInfo.CurrentUICulture;

        // This is "zh" for both Chinese scripts, hence the separate test below.
        switch (culture.TwoLetterISOLanguageName)
        {
            case "ja":
                return ", Yu Gothic UI, Meiryo UI";
            case "zh":
                // Traditional needs its own faces and must not lead with Simplified shapes.
                return IsTraditionalChinese(culture)
                    ? ", Microsoft JhengHei UI, Microsoft JhengHei, Segoe UI"
                    : ", Microsoft YaHei UI, Microsoft YaHei, Segoe UI";
            case "ko":
                return ", Malgun Gothic, Segoe UI";
            case "th":
                return ", Leelawadee UI, Leelawadee, Segoe UI";
            default:
                return ", Segoe UI";
        }
    }

    /// <summary>
    /// Whether the culture reads Chinese in the traditional writing system.
    /// </summary>
    /// <remarks>
    /// The two-letter code is <c>zh</c> for both, so the parent chain is searched for <c>zh-Hant</c> or <c>zh-Hans</c>, and failing
    /// that the region decides. A culture this does not recognise defaults to Simplified.
    /// </remarks>
    private static bool IsTraditionalChinese(CultureInfo culture)
    {
        // Stops at the invariant culture, whose name is empty and whose parent is itself. For
        // example, zh-TW's parent is zh-Hant, giving true, and zh-CN's parent is zh-Hans, giving
        // false.
        for (CultureInfo? current = culture; current is not null && !string.IsNullOrEmpty(current.Name); current = current.Parent)
        {
            if (current.Name.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (current.Name.Equals("zh-Hans", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Reached only when no script parent was found. For example, a name ending in -HK or -MO
        // counts as Traditional.
        return culture.Name.EndsWith("-TW", StringComparison.OrdinalIgnoreCase)
            || culture.Name.EndsWith("-HK", StringComparison.OrdinalIgnoreCase)
            || culture.Name.EndsWith("-MO", StringComparison.OrdinalIgnoreCase)
            || culture.Name.Contains("-Hant-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the current UI culture is read right to left, asked of CultureInfo rather than hard-coded.
    /// </summary>
    internal static bool IsRightToLeft => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;

    /// <summary>
    /// The flow direction every window is built with.
    /// </summary>
    internal static FlowDirection FlowDirection => IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// Message boxes show their short text blind to the window's flow direction, so they take theirs here.
    /// </summary>
    internal static MessageBoxOptions MessageBoxOptions => IsRightToLeft
        ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign
        : MessageBoxOptions.None;

    private static string? ReadSwitch(string[] args)
    {
        for (int index = 0; index < args.Length; index++)
        {
            // Accepts "-", "--" and "/" prefixes. The first matching argument wins.
            string argument = args[index].TrimStart('-', '/');

            if (argument.StartsWith("lang=", StringComparison.OrdinalIgnoreCase))
            {
                return argument["lang=".Length..];
            }

            // A trailing "lang" with nothing after it is ignored. The next argument is taken as
            // is, even if it is another switch.
            if (argument.Equals("lang", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
            {
                return args[index + 1];
            }
        }

        return null;
    }
}
