using System.Globalization;
using System.Resources;

namespace DalneRen.GameLibrary.Recorder.Localization;

/// <summary>
/// The agent's text, from <c>Strings.resx</c> (English, the neutral culture) and any satellite
/// translation of it. Each key is a property read in the current UI culture; the same keys can
/// be rendered in English for the log.
/// </summary>
internal static class Strings
{
    private static readonly ResourceManager Resources =
        new("DalneRen.GameLibrary.Recorder.Localization.Strings", typeof(Strings).Assembly);

    internal static string AppId_CheckFailed => Current(nameof(AppId_CheckFailed));
    internal static string AppId_NotANumber => Current(nameof(AppId_NotANumber));
    internal static string AppId_NotRecognized => Current(nameof(AppId_NotRecognized));
    internal static string AppId_Unreachable => Current(nameof(AppId_Unreachable));
    internal static string AppId_NoWindowsGame => Current(nameof(AppId_NoWindowsGame));
    internal static string Capture_DeviceLost => Current(nameof(Capture_DeviceLost));
    internal static string Capture_ProtectedContent => Current(nameof(Capture_ProtectedContent));
    internal static string Capture_SwitchToBorderless => Current(nameof(Capture_SwitchToBorderless));
    internal static string Chip_Error => Current(nameof(Chip_Error));
    internal static string Chip_Paused => Current(nameof(Chip_Paused));
    internal static string Chip_Ready => Current(nameof(Chip_Ready));
    internal static string Chip_Recording => Current(nameof(Chip_Recording));
    internal static string Chip_Setup => Current(nameof(Chip_Setup));
    internal static string Chip_Uploading => Current(nameof(Chip_Uploading));
    internal static string Common_Cancelled => Current(nameof(Common_Cancelled));
    internal static string Config_SaveFailed => Current(nameof(Config_SaveFailed));
    internal static string Detail_EncoderUnknown => Current(nameof(Detail_EncoderUnknown));
    internal static string Detail_ErrorFallback => Current(nameof(Detail_ErrorFallback));
    internal static string Detail_Paused => Current(nameof(Detail_Paused));
    internal static string Detail_Recording => Current(nameof(Detail_Recording));
    internal static string Detail_TargetNotRunning => Current(nameof(Detail_TargetNotRunning));
    internal static string Detail_TargetRunning => Current(nameof(Detail_TargetRunning));
    internal static string Detail_Uploading => Current(nameof(Detail_Uploading));
    internal static string Detail_UploadingPreparing => Current(nameof(Detail_UploadingPreparing));
    internal static string Env_CannotRecord => Current(nameof(Env_CannotRecord));
    internal static string Fault_Contained => Current(nameof(Fault_Contained));
    internal static string Footer_Version => Current(nameof(Footer_Version));
    internal static string Headline_Error => Current(nameof(Headline_Error));
    internal static string Headline_Paused => Current(nameof(Headline_Paused));
    internal static string Headline_Recording => Current(nameof(Headline_Recording));
    internal static string Headline_UploadingOf => Current(nameof(Headline_UploadingOf));
    internal static string Headline_UploadingOne => Current(nameof(Headline_UploadingOne));
    internal static string Headline_Waiting => Current(nameof(Headline_Waiting));
    internal static string Recording_CouldNotStart => Current(nameof(Recording_CouldNotStart));
    internal static string Recording_Failed => Current(nameof(Recording_Failed));
    internal static string Recording_NoDiskSpace => Current(nameof(Recording_NoDiskSpace));
    internal static string Reveal_Nothing => Current(nameof(Reveal_Nothing));
    internal static string Reveal_RecordingsFolder => Current(nameof(Reveal_RecordingsFolder));
    internal static string Reveal_Title => Current(nameof(Reveal_Title));
    internal static string Setup_ConfiguredFallback => Current(nameof(Setup_ConfiguredFallback));
    internal static string Setup_Headline => Current(nameof(Setup_Headline));
    internal static string Setup_Submit => Current(nameof(Setup_Submit));
    internal static string Setup_Submitting => Current(nameof(Setup_Submitting));
    internal static string Setup_Subcopy => Current(nameof(Setup_Subcopy));
    internal static string Setup_WorkEmailInvalid => Current(nameof(Setup_WorkEmailInvalid));
    internal static string Stop_Button => Current(nameof(Stop_Button));
    internal static string Stop_Stopping => Current(nameof(Stop_Stopping));
    internal static string Target_None => Current(nameof(Target_None));
    internal static string Target_TheGame => Current(nameof(Target_TheGame));
    internal static string Target_WithTitle => Current(nameof(Target_WithTitle));
    internal static string Tray_Open => Current(nameof(Tray_Open));
    internal static string Tray_Quit => Current(nameof(Tray_Quit));
    internal static string Tray_QuitIdle => Current(nameof(Tray_QuitIdle));
    internal static string Tray_QuitTitle => Current(nameof(Tray_QuitTitle));
    internal static string Tray_QuitWatchdog => Current(nameof(Tray_QuitWatchdog));
    internal static string Tray_QuitWhileRecording => Current(nameof(Tray_QuitWhileRecording));
    internal static string Tray_Status => Current(nameof(Tray_Status));
    internal static string Tray_Tooltip => Current(nameof(Tray_Tooltip));
    internal static string Upload_DaysAgo_One => Current(nameof(Upload_DaysAgo_One));
    internal static string Upload_DaysAgo_Other => Current(nameof(Upload_DaysAgo_Other));
    internal static string Upload_Failed => Current(nameof(Upload_Failed));
    internal static string Upload_HoursAgo_One => Current(nameof(Upload_HoursAgo_One));
    internal static string Upload_HoursAgo_Other => Current(nameof(Upload_HoursAgo_Other));
    internal static string Upload_JustNow => Current(nameof(Upload_JustNow));
    internal static string Upload_MinutesAgo => Current(nameof(Upload_MinutesAgo));
    internal static string Window_AppId => Current(nameof(Window_AppId));
    internal static string Window_Cancel => Current(nameof(Window_Cancel));
    internal static string Window_Clear => Current(nameof(Window_Clear));
    internal static string Window_Close => Current(nameof(Window_Close));
    internal static string Window_Dismiss => Current(nameof(Window_Dismiss));
    internal static string Window_Game => Current(nameof(Window_Game));
    internal static string Window_KeepLocalCopies => Current(nameof(Window_KeepLocalCopies));
    internal static string Window_LastUpload => Current(nameof(Window_LastUpload));
    internal static string Window_Minimize => Current(nameof(Window_Minimize));
    internal static string Window_Pause => Current(nameof(Window_Pause));
    internal static string Window_RegionChina => Current(nameof(Window_RegionChina));
    internal static string Window_RegionGlobal => Current(nameof(Window_RegionGlobal));
    internal static string Window_Resume => Current(nameof(Window_Resume));
    internal static string Window_RevealRecordings => Current(nameof(Window_RevealRecordings));
    internal static string Window_Settings => Current(nameof(Window_Settings));
    internal static string Window_StopAndDiscard => Current(nameof(Window_StopAndDiscard));
    internal static string Window_StopAndUpload => Current(nameof(Window_StopAndUpload));
    internal static string Window_StopQuestion => Current(nameof(Window_StopQuestion));
    internal static string Window_Storage => Current(nameof(Window_Storage));
    internal static string Window_Target => Current(nameof(Window_Target));
    internal static string Window_Title => Current(nameof(Window_Title));
    internal static string Window_User => Current(nameof(Window_User));
    internal static string Window_WorkEmail => Current(nameof(Window_WorkEmail));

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
        string text = Resources.GetString(key, culture) ?? key;
        return arguments.Length == 0 ? text : string.Format(culture, text, arguments);
    }
}
