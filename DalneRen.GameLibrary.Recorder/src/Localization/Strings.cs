/*
 * Looks up the agent's UI text in embedded resources. Each named property is read through Current,
 * which resolves the key in the current UI culture at the moment of the read. English renders the
 * same keys for the log. Every lookup goes through Render, which falls back to the key itself and
 * fills placeholders only when arguments are given.
 */
using System.Globalization;
using System.Resources;

namespace DalneRen.GameLibrary.Recorder.Localization;

/// <summary>
/// The agent's text, from <c>Strings.resx</c> (English, the neutral culture) and any satellite
/// translation of it. Each key is a property read in the current UI culture; the same keys can
/// be rendered in English for the log.
/// </summary>
public static class Strings
{
    /// <summary>
    /// The base name must match the embedded resource's full name. Lookups for a culture with no
    /// satellite fall back to the neutral English resources.
    /// </summary>
    private static readonly ResourceManager Resources =
        new("DalneRen.GameLibrary.Recorder.Localization.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// These properties are computed on every read, not cached, so a change of CurrentUICulture
    /// shows on the next read. They pass no arguments, so Render returns the stored text with any
    /// placeholders intact, for Format to fill later.
    /// </summary>
    public static string AppId_CheckFailed => Current(nameof(AppId_CheckFailed));
    public static string AppId_NotANumber => Current(nameof(AppId_NotANumber));
    public static string AppId_NotRecognized => Current(nameof(AppId_NotRecognized));
    public static string AppId_Unreachable => Current(nameof(AppId_Unreachable));
    public static string Chip_Error => Current(nameof(Chip_Error));
    public static string Chip_Paused => Current(nameof(Chip_Paused));
    public static string Chip_Ready => Current(nameof(Chip_Ready));
    public static string Chip_Recording => Current(nameof(Chip_Recording));
    public static string Chip_Setup => Current(nameof(Chip_Setup));
    public static string Chip_Uploading => Current(nameof(Chip_Uploading));
    public static string Common_Cancelled => Current(nameof(Common_Cancelled));
    public static string Config_SaveFailed => Current(nameof(Config_SaveFailed));
    public static string Detail_EncoderUnknown => Current(nameof(Detail_EncoderUnknown));
    public static string Detail_ErrorFallback => Current(nameof(Detail_ErrorFallback));
    public static string Detail_Paused => Current(nameof(Detail_Paused));
    public static string Detail_Recording => Current(nameof(Detail_Recording));
    public static string Detail_TargetNotRunning => Current(nameof(Detail_TargetNotRunning));
    public static string Detail_TargetRunning => Current(nameof(Detail_TargetRunning));
    public static string Detail_Uploading => Current(nameof(Detail_Uploading));
    public static string Detail_UploadingPreparing => Current(nameof(Detail_UploadingPreparing));
    public static string Footer_Version => Current(nameof(Footer_Version));
    public static string Headline_Error => Current(nameof(Headline_Error));
    public static string Headline_Paused => Current(nameof(Headline_Paused));
    public static string Headline_Recording => Current(nameof(Headline_Recording));
    public static string Headline_UploadingOf => Current(nameof(Headline_UploadingOf));
    public static string Headline_UploadingOne => Current(nameof(Headline_UploadingOne));
    public static string Headline_Waiting => Current(nameof(Headline_Waiting));
    public static string Reveal_Nothing => Current(nameof(Reveal_Nothing));
    public static string Reveal_RecordingsFolder => Current(nameof(Reveal_RecordingsFolder));
    public static string Reveal_Title => Current(nameof(Reveal_Title));
    public static string Setup_ConfiguredFallback => Current(nameof(Setup_ConfiguredFallback));
    public static string Setup_Headline => Current(nameof(Setup_Headline));
    public static string Setup_Submit => Current(nameof(Setup_Submit));
    public static string Setup_Submitting => Current(nameof(Setup_Submitting));
    public static string Setup_Subcopy => Current(nameof(Setup_Subcopy));
    public static string Setup_WorkEmailInvalid => Current(nameof(Setup_WorkEmailInvalid));
    public static string Stop_Button => Current(nameof(Stop_Button));
    public static string Stop_Stopping => Current(nameof(Stop_Stopping));
    public static string Target_None => Current(nameof(Target_None));
    public static string Target_TheGame => Current(nameof(Target_TheGame));
    public static string Target_WithTitle => Current(nameof(Target_WithTitle));
    public static string Tray_Open => Current(nameof(Tray_Open));
    public static string Tray_Quit => Current(nameof(Tray_Quit));
    public static string Tray_QuitIdle => Current(nameof(Tray_QuitIdle));
    public static string Tray_QuitTitle => Current(nameof(Tray_QuitTitle));
    public static string Tray_QuitWatchdog => Current(nameof(Tray_QuitWatchdog));
    public static string Tray_QuitWhileRecording => Current(nameof(Tray_QuitWhileRecording));
    public static string Tray_Status => Current(nameof(Tray_Status));
    public static string Tray_Tooltip => Current(nameof(Tray_Tooltip));
    public static string Upload_DaysAgo_One => Current(nameof(Upload_DaysAgo_One));
    public static string Upload_DaysAgo_Other => Current(nameof(Upload_DaysAgo_Other));
    public static string Upload_HoursAgo_One => Current(nameof(Upload_HoursAgo_One));
    public static string Upload_HoursAgo_Other => Current(nameof(Upload_HoursAgo_Other));
    public static string Upload_JustNow => Current(nameof(Upload_JustNow));
    public static string Upload_MinutesAgo => Current(nameof(Upload_MinutesAgo));
    public static string Window_AppId => Current(nameof(Window_AppId));
    public static string Window_Cancel => Current(nameof(Window_Cancel));
    public static string Window_Clear => Current(nameof(Window_Clear));
    public static string Window_Close => Current(nameof(Window_Close));
    public static string Window_Dismiss => Current(nameof(Window_Dismiss));
    public static string Window_Game => Current(nameof(Window_Game));
    public static string Window_KeepLocalCopies => Current(nameof(Window_KeepLocalCopies));
    public static string Window_LastUpload => Current(nameof(Window_LastUpload));
    public static string Window_Minimize => Current(nameof(Window_Minimize));
    public static string Window_Pause => Current(nameof(Window_Pause));
    public static string Window_RegionChina => Current(nameof(Window_RegionChina));
    public static string Window_RegionGlobal => Current(nameof(Window_RegionGlobal));
    public static string Window_Resume => Current(nameof(Window_Resume));
    public static string Window_RevealRecordings => Current(nameof(Window_RevealRecordings));
    public static string Window_Settings => Current(nameof(Window_Settings));
    public static string Window_StopAndDiscard => Current(nameof(Window_StopAndDiscard));
    public static string Window_StopAndUpload => Current(nameof(Window_StopAndUpload));
    public static string Window_StopQuestion => Current(nameof(Window_StopQuestion));
    public static string Window_Storage => Current(nameof(Window_Storage));
    public static string Window_Target => Current(nameof(Window_Target));
    public static string Window_Title => Current(nameof(Window_Title));
    public static string Window_User => Current(nameof(Window_User));
    public static string Window_WorkEmail => Current(nameof(Window_WorkEmail));

    /// <summary>The resource <paramref name="key"/> in the current UI culture, its placeholders filled.</summary>
    internal static string Current(string key, params object[] arguments) =>
        Render(key, CultureInfo.CurrentUICulture, arguments);

    /// <summary>The resource <paramref name="key"/> in English, for a log an engineer reads.</summary>
    internal static string English(string key, params object[] arguments) =>
        Render(key, CultureInfo.InvariantCulture, arguments);

    /// <summary>Fills a resource's placeholders with the current culture's number and date formats.</summary>
    internal static string Format(string format, params object[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, format, arguments);

    /// <summary>The singular form for exactly one, the plural form otherwise.</summary>
    internal static string Plural(int count, string one, string other) => count == 1 ? one : other;

    private static string Render(string key, CultureInfo culture, object[] arguments)
    {
        // A missing key returns the key itself rather than null, so a gap in a translation shows
        // its name instead of failing.
        string text = Resources.GetString(key, culture) ?? key;
        // Without arguments the text skips string.Format, so literal braces in a string cannot
        // throw a FormatException. With arguments, the lookup culture also decides number
        // formatting, which keeps English log lines invariant.
        return arguments.Length == 0 ? text : string.Format(culture, text, arguments);
    }
}
