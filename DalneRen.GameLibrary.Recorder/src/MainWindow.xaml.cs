using System;
using System.Diagnostics;
using System.IO;
using DalneRen.GameLibrary.Core.Configuration;
using DalneRen.GameLibrary.Core.Diagnostics;
using DalneRen.GameLibrary.Recorder.Localization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalneRen.GameLibrary.Recorder;

/// <summary>
/// The recorder agent's one window: the first-launch appId form plus the live capture panel.
///
/// <para>Closing the window hides it; the agent keeps running in the tray so capture can continue
/// with the window closed. The window is shown again from the tray.</para>
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Every line this window logs is filed under this category.
    /// </summary>
    private const string LogCategory = "ui";

    private readonly ShellViewModel _viewModel;
    private readonly ILogger _logger;
    private readonly Guarded.Scope _guard;

    /// <summary>
    /// Stays null until the appId box has loaded, and stays null if that form is never shown. The
    /// null-conditional calls depend on this.
    /// </summary>
    private TextBox? _appIdBox;

    /// <summary>
    /// Set before an explicit exit, so the window closes instead of hiding.
    /// </summary>
    internal bool AllowClose { get; set; }

    /// <summary>
    /// Shows the window, restores it if minimized and brings it to the front. The view model is
    /// refreshed first.
    /// </summary>
    internal void Surface()
    {
        // Refreshing before Show means the window appears with the current state rather than the
        // state from when it was hidden.
        _viewModel.RefreshBeforeShowing();

        Show();

        // Show leaves a minimized window minimized, so it is restored here.
        if (WindowState is WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Setting Topmost and clearing it again raises the window above other windows when
        // Activate alone does not bring it forward. The window ends up not topmost.
        Topmost = true;
        Topmost = false;
        _appIdBox?.Focus();
    }

    internal MainWindow(ShellViewModel viewModel, ILogger logger)
    {
        _viewModel = viewModel;
        _logger = logger;
        _guard = Guarded.For(logger, LogCategory);

        InitializeComponent();

        // FlowDirection follows the UI culture.
        FlowDirection = AppCulture.FlowDirection;

        // The window never grows taller than the work area.
        MaxHeight = SystemParameters.WorkArea.Height;

        // Keeps the bottom edge on screen when the window changes size.
        SizeChanged += OnSizeChangedKeepOnScreen;

        DataContext = viewModel;
    }

    private void OnSizeChangedKeepOnScreen(object sender, SizeChangedEventArgs e) => KeepOnScreen();

    private void KeepOnScreen()
    {
        Rect work = SystemParameters.WorkArea;
        // For example, a work area bottom of 1040 with Top 700 and height 400 gives an overlap of
        // 60, so Top moves to 640. Math.Max keeps the top edge inside the work area. Because
        // MaxHeight is the work-area height, a full-height window lands exactly at its top.
        double overlap = Top + ActualHeight - work.Bottom;

        if (overlap > 0)
        {
            Top = Math.Max(work.Top, Top - overlap);
        }
    }

    private void MinimizeWindow()
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseWindow()
    {
        Close();
    }

    private void StopAndKeepRecording()
    {
        // true keeps the recording for upload. false discards it.
        _viewModel.StopRecording(true);
    }

    private void StopAndDiscardRecording()
    {
        _viewModel.StopRecording(false);
    }

    private void RevealRecordings()
    {
        Reveal(AgentPaths.Recordings, Strings.Reveal_RecordingsFolder);
    }

    private void OnAppIdBoxLoaded(object sender, RoutedEventArgs e)
    {
        _appIdBox = sender as TextBox;
        _appIdBox?.Focus();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Without AllowClose, closing only hides the window and the agent keeps running in the
        // tray.
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();
            _logger.Info(LogCategory, "window hidden to the tray; the agent keeps recording");
            return;
        }

        base.OnClosing(e);
    }

    private void OnAppIdKeyDown(object sender, KeyEventArgs e)
    {
        // While submitting is not allowed, Enter is left unhandled and passes on as usual.
        if (e.Key is not Key.Enter || !_viewModel.CanSubmit)
        {
            return;
        }

        // Marked handled so the same Enter is not acted on again further along the route.
        e.Handled = true;
        // The task is discarded, which is why SubmitAsync catches every exception itself.
        _ = SubmitAsync();
    }

    private void OnSubmitClick(object sender, RoutedEventArgs e) => _ = SubmitAsync();

    private void OnClearClick(object sender, RoutedEventArgs e) => _guard.Run("clear the configuration", _viewModel.ClearConfiguration);

    private void OnPauseClick(object sender, RoutedEventArgs e) => _guard.Run("pause", _viewModel.Pause);

    private void OnResumeClick(object sender, RoutedEventArgs e) => _guard.Run("resume", _viewModel.Resume);

    private void OnStopClick(object sender, RoutedEventArgs e) => _guard.Run("open the stop dialog", _viewModel.OpenStopDialog);

    private void OnStopAndUploadClick(object sender, RoutedEventArgs e) => _guard.Run("stop and upload", StopAndKeepRecording);

    private void OnStopAndDiscardClick(object sender, RoutedEventArgs e) => _guard.Run("stop and discard", StopAndDiscardRecording);

    private void OnCancelStopClick(object sender, RoutedEventArgs e) => _guard.Run("close the stop dialog", _viewModel.CloseStopDialog);

    private void OnDismissErrorClick(object sender, RoutedEventArgs e) => _guard.Run("dismiss the error", _viewModel.DismissError);

    private void OnDismissFaultClick(object sender, RoutedEventArgs e) => _guard.Run("dismiss the contained fault", _viewModel.DismissContainedFault);

    /// <summary>Hides a notice for the rest of this run; what it reports is unchanged.</summary>
    private void OnDismissNoticeClick(object sender, RoutedEventArgs e)
    {
        // This only matches a button inside a DockPanel inside a Border. If the XAML nesting
        // changes, the click silently does nothing.
        if (sender is FrameworkElement { Parent: DockPanel { Parent: Border notice } })
        {
            notice.Visibility = Visibility.Collapsed;
        }
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) => _guard.Run("open the settings", _viewModel.OpenSettings);

    private void OnRevealClick(object sender, RoutedEventArgs e) => _guard.Run("reveal the recordings", RevealRecordings);

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => MinimizeWindow();

    private void OnCloseClick(object sender, RoutedEventArgs e) => CloseWindow();

    private async Task SubmitAsync()
    {
        try
        {
            // Resumes on the UI thread, where the view model's state is updated.
            await _viewModel.SubmitAppIdAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _logger.Error(LogCategory, "submitting the appId faulted", exception);
        }
    }

    /// <summary>
    /// Opens a path in Explorer, or its folder when the path itself does not exist. When
    /// neither exists the user is told so instead.
    /// </summary>
    private void Reveal(string path, string what)
    {
        // GetDirectoryName returns null for a root path. The next check treats that like an empty
        // path.
        string target =
            File.Exists(path) || Directory.Exists(path) ? path : Path.GetDirectoryName(path)!;

        if (string.IsNullOrEmpty(target) || (!Directory.Exists(target) && !File.Exists(target)))
        {
            _logger.Warning(LogCategory, $"cannot open the {what}: nothing exists at {path}");

            // The message fills the first placeholder with what is being opened and the second
            // with the path. The log line above stays in English.
            MessageBox.Show(
                this,
                Strings.Current(
                    nameof(Strings.Reveal_Nothing),
                    new object[] { what, path }),
                Strings.Reveal_Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.OK,
                AppCulture.MessageBoxOptions);

            return;
        }

        // Shell execution is needed to open a folder or file with its default handler. Only the
        // process handle is disposed, and Start returns null when no new process was started.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
    }
}
