/*
 * Adapts a RecorderAgent to WPF bindings: it exposes the agent's state as the state chip's label
 * and brushes, the headline and detail text, the elapsed clock and upload progress, and adds
 * setup-form fields for the app id, work email, region and local-copy choice. Agent events and
 * every setter end in Refresh, which moves to the dispatcher, runs the one-second clock only while
 * a recording has a start time, and raises one all-properties change. App id text goes through
 * EvaluateAppId, whose async lookup is kept only if no later edit bumped the lookup generation.
 * Submitting additionally needs the confirmed id to equal the id currently typed. Dispose unhooks
 * the agent so later Refresh calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DalneRen.GameLibrary.Core.Configuration;
using DalneRen.GameLibrary.Core.Diagnostics;
using DalneRen.GameLibrary.Core.Sessions;
using DalneRen.GameLibrary.Core.Targeting;
using DalneRen.GameLibrary.Recorder.Localization;
using static DalneRen.GameLibrary.Recorder.Localization.Strings;

namespace DalneRen.GameLibrary.Recorder;

public sealed partial class ShellViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// An empty property name tells WPF that every binding on this instance may be stale, so
    /// Refresh raises a single event instead of one per property.
    /// </summary>
    private static readonly PropertyChangedEventArgs AllProperties = new(string.Empty);
    /// <summary>
    /// Only Elapsed and Detail change with wall-clock time, because the recording Detail embeds
    /// Elapsed, so the tick raises just these two.
    /// </summary>
    private static readonly PropertyChangedEventArgs[] ClockProperties = [
        new PropertyChangedEventArgs(nameof(Elapsed)), new PropertyChangedEventArgs(nameof(Detail)),
    ];

    // WPF's {Binding} resolves against the DataContext INSTANCE and cannot see a static property, so
    // taking the analyzer's advice compiles cleanly and renders the setup chip blank. Same trap as
    // Version and StoragePath below.
    private const string SetupChipJustification = "WPF's {Binding} resolves against the DataContext INSTANCE and cannot see a static property, so taking the analyzer's advice compiles cleanly and renders the setup chip blank. Same trap as Version and StoragePath below.";

    /// <summary>
    /// App ids are accepted only as exactly this many ASCII digits; shorter all-digit text counts
    /// as still being typed, anything else as unrecognised.
    /// </summary>
    private const int AppIdLength = 5;

    // The state chip's three channels, one brush per UiState per channel, built once and shared by every chip.
    private static readonly Dictionary<UiState, Brush> StateTints = BuildStateBrushes(StateIcons.TintFor);
    private static readonly Dictionary<UiState, Brush> StateInks = BuildStateBrushes(StateIcons.ColorFor);
    private static readonly Dictionary<UiState, Brush> StateDots = BuildStateBrushes(StateIcons.DotFor);

    /// <summary>
    /// Sole source of recording, upload and configuration state; this class only adds form and
    /// dialog state on top of it.
    /// </summary>
    private readonly RecorderAgent _agent;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _clock;

    /// <summary>
    /// Raw text as typed, untrimmed; every check trims it first.
    /// </summary>
    private string _appIdText;
    private string _workEmail = string.Empty;
    private string? _submitMessage;
    private bool _submitFailed;
    private bool _isSubmitting;
    private bool _isLookingUp;
    private bool _isEditingSettings;
    private bool _isStopDialogOpen;
    private bool _disposed;
    private bool _isMainlandChina;
    /// <summary>
    /// The id the last accepted lookup confirmed, or the saved id when the settings or discard path
    /// reopens the form; null until then.
    /// </summary>
    private int? _resolvedAppId;
    /// <summary>
    /// Bumped by every evaluation and by ClearConfiguration; LookupAsync captures it and discards
    /// its answer if it has moved.
    /// </summary>
    private int _lookupGeneration;

    internal ShellViewModel(RecorderAgent agent, Dispatcher dispatcher)
    {
        _agent = agent;
        _dispatcher = dispatcher;
        _isMainlandChina = agent.Config.Backend.IsMainlandChina;
        // A seeded app id outranks the saved configuration.
        var seeded = AppIdSeed.TryRead(AppContext.BaseDirectory);
        // Formatted with the invariant culture so the text round-trips through the digit-only
        // parsing below; empty when neither a seed nor a saved id exists.
        _appIdText = (seeded ?? agent.Config.AppId)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        _workEmail = agent.Config.WorkEmail ?? string.Empty;
        _agent.Changed += Refresh;
        _agent.UserStopCompleted += OnUserStopCompleted;
        // Started only while a session is actually recording, so an idle agent never repaints the window.
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, OnClockTick, dispatcher);
        // A DispatcherTimer built with a callback starts right away, so it is stopped here and
        // Refresh restarts it only when a recording has begun.
        _clock.Stop();
        if (seeded is not null)
        {
            // Only a seeded id is looked up on open, queued at Background so it runs after
            // construction; a saved id gets no lookup here, so CanSubmit stays false until the
            // text changes or settings are reopened.
            _ = _dispatcher.InvokeAsync(EvaluateAppId, DispatcherPriority.Background);
        }

        // Also starts the clock if the agent is already recording when the window is built.
        Refresh();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public UiState State => _agent.Ui;

    // A Ready agent that is still draining queued uploads is presented as Uploading.
    internal UiState Presented => _agent.Ui is UiState.Ready && _agent.IsDraining ? UiState.Uploading : _agent.Ui;

    /// <summary>
    /// Editing settings keeps the setup view visible even when the agent has left Setup.
    /// </summary>
    public bool ShowSetupView => _agent.Ui is UiState.Setup || _isEditingSettings;

    public string StateLabel => Presented switch
    {
        UiState.Setup => Chip_Setup,
        UiState.Ready => Chip_Ready,
        UiState.Recording => Chip_Recording,
        UiState.Uploading => Chip_Uploading,
        UiState.Paused => Chip_Paused,
        _ => Chip_Error,
    };

    public Brush StateBrush => Channel(StateTints);

    public Brush StateInkBrush => Channel(StateInks);

    public Brush StateDotBrush => Channel(StateDots);

    /// <summary>
    /// A state missing from the table renders as a transparent brush.
    /// </summary>
    private Brush Channel(Dictionary<UiState, Brush> table) =>
        table.TryGetValue(Presented, out var brush) ? brush : Brushes.Transparent;

#pragma warning disable CA1822
    /// <summary>
    /// Kept as instance members so instance bindings can reach them; see SetupChipJustification.
    /// </summary>
    public string SetupChipLabel => Chip_Setup;

    public Brush SetupChipBrush => StateTints[UiState.Setup];

    public Brush SetupChipInkBrush => StateInks[UiState.Setup];

    public Brush SetupChipDotBrush => StateDots[UiState.Setup];
#pragma warning restore CA1822

    // The headline and detail carry the state's meaning.
    public string Headline => Presented switch
    {
        UiState.Setup => Setup_Headline,
        UiState.Recording => Format(Headline_Recording, TargetName),
        UiState.Uploading => _agent.UploadTotal > 1
            ? Format(Headline_UploadingOf, _agent.UploadPosition, _agent.UploadTotal)
            : Headline_UploadingOne,
        UiState.Paused => Headline_Paused,
        UiState.Error => Headline_Error,
        _ => Format(Headline_Waiting, TargetName),
    };

    /// <summary>
    /// While recording, this text includes Elapsed, which is why the clock tick raises Detail as
    /// well.
    /// </summary>
    public string Detail => Presented switch
    {
        UiState.Setup => Setup_Subcopy,
        UiState.Recording => Format(Detail_Recording, Elapsed, _agent.EncoderName ?? Detail_EncoderUnknown),
        UiState.Uploading => _agent.UploadFraction is { } fraction
            ? Format(Detail_Uploading, UploadSizeText, fraction.ToString("P0", System.Globalization.CultureInfo.CurrentCulture))
            : Format(Detail_UploadingPreparing, UploadSizeText),
        UiState.Paused => Detail_Paused,
        UiState.Error => _agent.LastError ?? Detail_ErrorFallback,
        _ => TargetIsRunning ? Format(Detail_TargetRunning, TargetName) : Detail_TargetNotRunning,
    };

    // Recomputed on every read; the clock raises it once a second while recording.
    public string Elapsed
    {
        get
        {
            // No start time means no recording, so the clock shows zero.
            if (_agent.RecordingStartedAt is not { } started)
            {
                return "0:00";
            }

            var span = DateTimeOffset.Now - started;
            // Minutes are unpadded below an hour: 5 min 7 s gives "5:07"; at an hour and over the
            // hours lead, so 1 h 2 min 3 s gives "1:02:03".
            return span < TimeSpan.FromHours(1)
                ? $"{span.Minutes}:{span.Seconds:00}"
                : $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}";
        }
    }

    public string TrayTooltip => Format(Tray_Tooltip, Headline);

    public bool CanPause => _agent.CanPause;

    public bool CanResume => _agent.CanResume;

    public bool CanStopRecording => _agent.CanStopRecording;

    public bool IsStopping => _agent.IsStopping;

    public string StopButtonLabel => IsStopping ? Stop_Stopping : Stop_Button;

    public bool IsStopDialogOpen => _isStopDialogOpen;

    public bool HasError => !string.IsNullOrWhiteSpace(_agent.LastError);

    public string? ErrorText => _agent.LastError;

    public bool HasEnvironmentWarning => !string.IsNullOrWhiteSpace(_agent.EnvironmentWarning);

    public string? EnvironmentWarning => _agent.EnvironmentWarning;

    public bool HasContainedFault => !string.IsNullOrWhiteSpace(_agent.ContainedFault);

    public string? ContainedFault => _agent.ContainedFault;

    public bool IsUsingManualTarget => _agent.Config.IsUsingManualTarget;

    /// <summary>
    /// Rebuilt on every read from the agent's configuration; the middle sentence depends on whether
    /// uploads are possible.
    /// </summary>
    public string? ManualTargetNotice => string.Concat(
        "A manual target override is active, so the appId below is not being used to choose what to record. ",
        $"The agent is watching for {_agent.Config.Target}. ",
        _agent.Config.CanUpload
            ? $"Sessions are reported against appId {_agent.Config.EffectiveAppId}."
            : "No appId is set, so recordings stay on this machine and are never uploaded.",
        "  Clear it with:  capture-spike --set-target --disable");

    public string AppIdText
    {
        get => _appIdText;
        set
        {
            if (_appIdText == value)
            {
                return;
            }

            // Every real change re-evaluates, which also invalidates any lookup still in flight
            // for the old text.
            _appIdText = value;
            EvaluateAppId();
            Refresh();
        }
    }

    public bool IsLookingUp => _isLookingUp;

    /// <summary>
    /// The box is locked while a lookup or a submit is running so the text cannot drift from what
    /// is being checked.
    /// </summary>
    public bool IsAppIdLocked => _isLookingUp || _isSubmitting;

    /// <summary>
    /// The equality check ties the confirmed id to the text shown: after OpenSettings sets the
    /// saved id 12345 as confirmed, submit is allowed only while the box still reads 12345.
    /// </summary>
    public bool CanSubmit =>
        !_isSubmitting
        && !_isLookingUp
        && IsWorkEmailValid
        && _resolvedAppId is { } resolved
        && resolved == CurrentAppId();

    /// <summary>
    /// Clearing needs a saved id to clear and no submit in progress.
    /// </summary>
    public bool CanClear => _agent.Config.AppId is not null && !_isSubmitting;

    public string SubmitLabel => _isSubmitting ? Setup_Submitting : Setup_Submit;

    public string WorkEmail
    {
        get => _workEmail;
        set
        {
            if (_workEmail == value)
            {
                return;
            }

            _workEmail = value;
            Refresh();
        }
    }

    // A shape check only: it catches a mistyped field, not whether the address exists.
    [GeneratedRegex(@"^.+@.+\..+$")]
    private static partial Regex WorkEmailPattern();

    public bool IsWorkEmailValid => WorkEmailPattern().IsMatch(_workEmail.Trim());

    /// <summary>
    /// An empty box shows no message yet still fails IsWorkEmailValid, so CanSubmit stays false.
    /// </summary>
    public bool HasEmailMessage => _workEmail.Trim().Length > 0 && !IsWorkEmailValid;

    public string? EmailMessage => HasEmailMessage ? Setup_WorkEmailInvalid : null;

    public bool KeepLocalCopies
    {
        get => _agent.Config.KeepLocalCopies;
        set
        {
            // Persisted through the agent; the getter reads the agent's configuration, not a local
            // copy.
            if (_agent.Config.KeepLocalCopies == value)
            {
                return;
            }

            _agent.SetKeepLocalCopies(value);
            Refresh();
        }
    }

    // Which regional backend the app id is checked against; changing it re-checks the app id.
    public bool IsMainlandChina
    {
        get => _isMainlandChina;
        set
        {
            if (_isMainlandChina == value)
            {
                return;
            }

            // The same app id can resolve differently per region, so the previous answer is thrown
            // away and looked up again.
            _isMainlandChina = value;
            EvaluateAppId();
            Refresh();
        }
    }

    /// <summary>Paired with <see cref="IsMainlandChina"/> for the two radios that choose the backend.</summary>
    public bool IsNotMainlandChina { get => !IsMainlandChina; set => IsMainlandChina = !value; }

    public bool CanAnswerMainlandChina => !_isSubmitting;

    [SuppressMessage("Design", "CA1822", Justification = SetupChipJustification)]
    public string StoragePath => AgentPaths.Recordings;

    public string? SubmitMessage => _submitMessage;

    public bool SubmitFailed => _submitFailed;

    public bool HasSubmitMessage => !string.IsNullOrWhiteSpace(_submitMessage);

    public string UserLabel => !string.IsNullOrWhiteSpace(WorkEmail) ? WorkEmail : "—";

    public string GameName => _agent.Config.EffectiveGameName ?? "—";

    /// <summary>
    /// Shows the configured target as process name, with its title pattern when one is set.
    /// </summary>
    public string ResolvedTarget
    {
        get
        {
            var target = _agent.Config.Target;
            if (target is null)
            {
                return Target_None;
            }

            // Without a process name the target's own text form is shown.
            if (string.IsNullOrWhiteSpace(target.ProcessName))
            {
                return target.ToString();
            }

            return !string.IsNullOrWhiteSpace(target.TitlePattern)
                ? Format(Target_WithTitle, target.ProcessName, target.TitlePattern)
                : target.ProcessName;
        }
    }

    private bool TargetIsRunning => _agent.WatchedTarget is not null;

    /// <summary>
    /// Falls back from the looked-up game name to the manual target's name, then the process name,
    /// then a generic label.
    /// </summary>
    private string TargetName =>
        _agent.Config.AppDetails?.GameName
        ?? _agent.Config.ManualTarget?.GameName
        ?? _agent.Config.Target?.ProcessName
        ?? Target_TheGame;

    public string UploadSizeText => ByteSize.Spaced(_agent.UploadBytes);

    /// <summary>
    /// Buckets the age of the last upload: 30 s is "just now", 59 min is minutes, 90 min is 1 hour,
    /// 25 h is 1 day.
    /// </summary>
    public string? LastUploadLabel
    {
        get
        {
            if (_agent.LastUploadCompletedAt is not { } at)
            {
                return null;
            }

            var age = DateTimeOffset.Now - at;
            if (age < TimeSpan.FromMinutes(1))
            {
                return Upload_JustNow;
            }

            if (age < TimeSpan.FromHours(1))
            {
                return Format(Upload_MinutesAgo, (int)age.TotalMinutes);
            }

            if (age < TimeSpan.FromDays(1))
            {
                var hours = (int)age.TotalHours;
                return Format(Plural(hours, Upload_HoursAgo_One, Upload_HoursAgo_Other), hours);
            }

            var days = (int)age.TotalDays;
            return Format(Plural(days, Upload_DaysAgo_One, Upload_DaysAgo_Other), days);
        }
    }

    /// <summary>
    /// Hidden while queued uploads drain, and when nothing is configured.
    /// </summary>
    public bool ShowSettingsLink => CanClear && !_agent.IsDraining;

    public bool HasUploadError => !string.IsNullOrWhiteSpace(_agent.UploadError);

    public string? UploadError => _agent.UploadError;

    /// <summary>
    /// No known fraction reads as 0 percent.
    /// </summary>
    public double UploadPercent => _agent.UploadFraction.GetValueOrDefault() * 100;

    public bool IsUploading => _agent.IsDraining;

    [SuppressMessage("Design", "CA1822", Justification = SetupChipJustification)]
    public string Version => Format(Footer_Version, RecorderAgent.Version);

    /// <summary>
    /// Clears the previous verdict first and bumps the generation so any running lookup discards
    /// its result.
    /// </summary>
    private void EvaluateAppId()
    {
        var text = _appIdText.Trim();
        _lookupGeneration++;
        _isLookingUp = false;
        _resolvedAppId = null;
        _submitMessage = null;
        _submitFailed = false;
        if (text.Length == 0)
        {
            return;
        }

        // Anything after this point is a definite problem rather than a candidate forming:
        var digitsOnly = text.All(char.IsAsciiDigit);
        // For example "123" is left alone with no message.
        if (digitsOnly && text.Length < AppIdLength)
        {
            return; // Probably not finished typing yet, so nothing to say about it.
        }

        // For example "12a45" or "123456" is flagged at once without a lookup.
        if (!digitsOnly || text.Length != AppIdLength)
        {
            _submitMessage = AppId_NotRecognized;
            _submitFailed = true;
            return;
        }

        // Started without awaiting; LookupAsync turns a failing lookup into a message rather than
        // letting it escape.
        _ = LookupAsync(int.Parse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture));
    }

    private async Task LookupAsync(int appId)
    {
        // Captured before awaiting so a newer edit or clear can be detected afterwards.
        var generation = _lookupGeneration;
        _isLookingUp = true;
        Refresh();
        RecorderAgent.AppLookup result;
        try
        {
            // Resuming on the captured context keeps the field updates below on the dispatcher
            // thread.
            result = await _agent.LookupAppAsync(appId, _isMainlandChina).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Any exception becomes an ordinary failed lookup with the check-failed message.
            result = new RecorderAgent.AppLookup(null, AppId_CheckFailed);
        }

        if (generation != _lookupGeneration)
        {
            Refresh(); // The text moved on while the request was in flight, so discard this answer.
            return;
        }

        // Only the current generation's answer may set the confirmed id or the message.
        _isLookingUp = false;
        if (result.GameName is { } resolvedName)
        {
            _resolvedAppId = appId;
            _submitMessage = resolvedName;
            _submitFailed = false;
        }
        else if (result.Problem is { } problem)
        {
            _submitMessage = problem;
            _submitFailed = true;
        }

        // A null/null result means the backend said nothing either way, which is indistinguishable from
        // "never resolved" as far as CanSubmit is concerned: neither can be accepted.
        Refresh();
    }

    /// <summary>
    /// Same five-digit rule as EvaluateAppId; returns null for anything else.
    /// </summary>
    private int? CurrentAppId()
    {
        var text = _appIdText.Trim();
        return text.Length == AppIdLength && text.All(char.IsAsciiDigit)
               && int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var validated)
            ? validated
            : null;
    }

    /// <summary>
    /// Checks only for a positive integer here, with no sign or whitespace allowed inside; the
    /// five-digit rule lives in EvaluateAppId and CurrentAppId.
    /// </summary>
    internal async Task SubmitAppIdAsync()
    {
        _submitMessage = null;
        _submitFailed = false;
        if (!int.TryParse(_appIdText.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var appId) || appId <= 0)
        {
            _submitMessage = AppId_NotANumber;
            _submitFailed = true;
            Refresh();
            return;
        }

        _isSubmitting = true;
        Refresh();
        try
        {
            // The agent returns a failure message, or null once the configuration is saved.
            var failure = await _agent.ConfigureAsync(appId, _isMainlandChina, _workEmail).ConfigureAwait(true);
            _submitFailed = failure is not null;
            // On success the message names the game, or falls back to text built from the resolved
            // target.
            _submitMessage = failure ?? _agent.Config.AppDetails?.GameName ?? Format(Setup_ConfiguredFallback, _agent.Config.Target);
            if (failure is null)
            {
                _isEditingSettings = false; // Back to the normal monitoring view once the new appId is actually on disk.
                _workEmail = _agent.Config.WorkEmail ?? string.Empty;
            }
        }
        finally
        {
            // Runs even if ConfigureAsync throws, so the form unlocks; the exception still
            // propagates to the caller.
            _isSubmitting = false;
            Refresh();
        }
    }

    internal void ClearConfiguration()
    {
        // Kept so the form can be restored if the agent fails to clear its saved configuration.
        var previousAppId = _appIdText;
        var previousWorkEmail = _workEmail;
        _appIdText = string.Empty;
        _workEmail = string.Empty;
        _submitMessage = null;
        _submitFailed = false;
        _lookupGeneration++; // an answer still in flight is for the cleared appId
        _isLookingUp = false;
        _resolvedAppId = null;
        _isEditingSettings = false;
        _agent.ClearConfiguration();
        // A saved id still present after the clear means it did not persist, so the previous text
        // comes back with a save-failed message.
        if (_agent.Config.AppId is not null)
        {
            _appIdText = previousAppId;
            _workEmail = previousWorkEmail;
            _submitMessage = Config_SaveFailed;
            _submitFailed = true;
            Refresh();
        }
    }

    internal void Pause() => _agent.Pause();

    internal void Resume() => _agent.Resume();

    /// <summary>
    /// Opening is refused while stopping is not possible, so the dialog never appears for an idle
    /// agent.
    /// </summary>
    internal void OpenStopDialog()
    {
        if (!CanStopRecording)
        {
            return;
        }

        _isStopDialogOpen = true;
        Refresh();
    }

    internal void CloseStopDialog()
    {
        _isStopDialogOpen = false;
        Refresh();
    }

    /// <summary>
    /// Acts only while the dialog is open, so a stray second confirm after it closed is ignored.
    /// </summary>
    internal void StopRecording(bool upload)
    {
        if (!_isStopDialogOpen)
        {
            return;
        }

        _isStopDialogOpen = false;
        _agent.StopRecording(upload);
        Refresh();
    }

    private void OnUserStopCompleted(RecorderAgent.UserStop mode)
    {
        _isStopDialogOpen = false;
        // After a discard the setup view is reopened so the game selection can be corrected.
        if (mode == RecorderAgent.UserStop.Discard)
        {
            _isEditingSettings = true;
            // The saved id counts as confirmed so the unchanged text can be resubmitted without a
            // new lookup.
            _resolvedAppId = _agent.Config.AppId;
            _submitMessage = _agent.Config.AppDetails?.GameName;
            _submitFailed = false;
        }
        else
        {
            _isEditingSettings = false;
        }

        Refresh();
    }

    // Reuses the existing setup card rather than a second editing surface.
    internal void OpenSettings()
    {
        _isEditingSettings = true;
        _resolvedAppId = _agent.Config.AppId;
        _submitMessage = _agent.Config.AppDetails?.GameName;
        _submitFailed = false;
        // Resets the region radios to the saved backend, dropping any unsaved toggle; the app id
        // text is not re-evaluated.
        _isMainlandChina = _agent.Config.Backend.IsMainlandChina;
        Refresh();
    }

    internal void RefreshBeforeShowing()
    {
        Refresh();
    }

    internal void DismissError() => _agent.DismissError();

    internal void DismissContainedFault() => _agent.DismissContainedFault();

    /// <summary>
    /// Tells the bindings that everything may have changed — on the dispatcher, whichever thread
    /// asked — and runs the one-second clock only while a recording is running.
    /// </summary>
    private void Refresh()
    {
        // After Dispose no bindings are notified and the clock is left stopped.
        if (_disposed)
        {
            return;
        }

        if (!_dispatcher.CheckAccess())
        {
            // Re-enters on the dispatcher and returns, so the timer and PropertyChanged are only
            // touched on the UI thread.
            _dispatcher.BeginInvoke(Refresh);
            return;
        }

        // The clock runs exactly while the agent reports a recording start time.
        if (_agent.RecordingStartedAt is null)
        {
            _clock.Stop();
        }
        else if (!_clock.IsEnabled)
        {
            _clock.Start();
        }

        PropertyChanged?.Invoke(this, AllProperties);
    }

    private void OnClockTick(object? sender, EventArgs e)
    {
        // The tick stops itself if the recording ended between refreshes.
        if (_agent.RecordingStartedAt is null)
        {
            _clock.Stop();
            return;
        }

        foreach (var change in ClockProperties)
        {
            PropertyChanged?.Invoke(this, change);
        }
    }

    /// <summary>
    /// One frozen brush per UiState value; freezing makes the shared brushes read-only and usable
    /// from any thread.
    /// </summary>
    private static Dictionary<UiState, Brush> BuildStateBrushes(Func<UiState, Color> channel)
    {
        var brushes = new Dictionary<UiState, Brush>();
        foreach (var state in Enum.GetValues<UiState>())
        {
            var brush = new SolidColorBrush(channel(state));
            brush.Freeze();
            brushes[state] = brush;
        }

        return brushes;
    }

    /// <summary>
    /// Safe to call twice; the flag short-circuits later calls and stops Refresh from doing further
    /// work.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _agent.Changed -= Refresh;
        _agent.UserStopCompleted -= OnUserStopCompleted;
        _clock.Stop();
    }
}
