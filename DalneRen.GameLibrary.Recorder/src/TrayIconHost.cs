using System.Windows.Controls;
using H.NotifyIcon;
using DalneRen.GameLibrary.Core.Diagnostics;
using DalneRen.GameLibrary.Recorder.Localization;
using DalneRen.GameLibrary.Core.Sessions;

namespace DalneRen.GameLibrary.Recorder;

/// <summary>
/// Hosts the notification-area icon.
/// </summary>
/// <remarks>
/// The icon draws itself from <see cref="ShellViewModel.Presented"/>, so starting or stopping moves it without anything watching <c>State</c> directly.
/// </remarks>
internal sealed partial class TrayIconHost : IDisposable
{
    /// <summary>Breadcrumb category, shared by every tray write so the support bundle reads as one story.</summary>
    private const string LogCategory = "tray";

    private readonly TaskbarIcon _icon;
    private readonly ShellViewModel _viewModel;
    private readonly ILogger _logger;
    private readonly Guarded.Scope _guard;
    private readonly MenuItem _statusItem;
    private readonly MenuItem _openItem;
    private readonly MenuItem _quitItem;
    private readonly MainWindow _window;
    private readonly Action _quit;
    private readonly Action? _onUnavailable;
    private readonly Func<string, IDisposable>? _suspendUpdates;
    private System.Drawing.Icon? _currentIcon;
    private UiState? _iconState;
    private bool _iconCreated;
    private bool _disposed;

    internal TrayIconHost(ShellViewModel viewModel, ILogger logger, MainWindow window, Action quit, Action? onUnavailable = null, Func<string, IDisposable>? suspendUpdates = null)
    {
        _viewModel = viewModel;
        _logger = logger;
        _guard = Guarded.For(logger, LogCategory);
        _window = window;
        _quit = quit;
        _onUnavailable = onUnavailable;
        _suspendUpdates = suspendUpdates;

        // The status line only shows text: it takes no clicks and no keyboard focus.
        _statusItem = new MenuItem { IsHitTestVisible = false, Focusable = false, FontWeight = System.Windows.FontWeights.SemiBold };
        _openItem = new MenuItem();
        _openItem.Click += (_, _) => _guard.Run("tray menu Open", _window.Surface);
        _quitItem = new MenuItem();
        _quitItem.Click += (_, _) => _guard.Run("tray menu Quit", ConfirmQuit);

        ContextMenu menu = new ContextMenu
        {
            FlowDirection = AppCulture.FlowDirection, // the context menu is a separate root, so the window's own direction does not reach it
        };
        menu.Items.Add(_statusItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(_openItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(_quitItem);

        // NoLeftClickDelay so a left click reacts at once instead of waiting out the double-click window.
        _icon = new TaskbarIcon
        {
            ContextMenu = menu,
            ToolTipText = viewModel.TrayTooltip,
            NoLeftClickDelay = true,
        };
        ApplyIcon(viewModel.Presented);
        _icon.TrayLeftMouseUp += (_, _) => _guard.Run("tray click", _window.Surface);
        _icon.TrayMouseDoubleClick += (_, _) => _guard.Run("tray double click", _window.Surface);

        // Creating the tray window can fail when the machine's shell is not ready (session 0, or an RDP session before it settles).
        // That must degrade the agent to its window, not crash launch with nothing on screen, so a refused icon is recorded and the
        // shell is told to show itself instead.
        _iconCreated = _guard.Run("create tray icon", () => _icon.ForceCreate(false));

        _viewModel.PropertyChanged += OnViewModelChanged;
        // Refresh runs after the create attempt because it skips every update while _iconCreated
        // is false, and only Refresh sets the menu headers.
        Refresh();

        if (!_iconCreated)
        {
            _logger.Error(LogCategory, "the notification area refused this icon, and that cannot be retried from here. Falling back to the window so the agent is at least visible.");
            _onUnavailable?.Invoke();
        }
    }

    /// <summary>
    /// Whether the icon actually exists in the notification area, so the shell can decide that the window must stay on screen instead.
    /// </summary>
    internal bool IsIconVisible => _iconCreated;

    /// <summary>
    /// Brings the icon, tooltip and menu headers in line with the view model.
    /// </summary>
    private void Refresh()
    {
        if (!_iconCreated)
        {
            // An icon that never attached has nothing to update, and calling into it would be the crash this guards against.
            return;
        }

        ApplyIcon(_viewModel.Presented);
        _icon.ToolTipText = _viewModel.TrayTooltip;
        _statusItem.Header = Strings.Format(Strings.Tray_Status, _viewModel.StateLabel, _viewModel.Headline);
        _openItem.Header = Strings.Tray_Open;
        _quitItem.Header = Strings.Tray_Quit;
    }

    private void ApplyIcon(UiState state)
    {
        // An unchanged state keeps the current icon, so frequent property changes do not build a
        // new icon each time.
        if (_iconState == state) return;

        // The new icon is handed to the taskbar icon before the old one is disposed, so it never
        // shows a disposed icon.
        System.Drawing.Icon? previous = _currentIcon;
        _currentIcon = StateIcons.For(state);
        _iconState = state;
        _icon.Icon = _currentIcon;
        previous?.Dispose();
    }

    private void ConfirmQuit()
    {
        // Updates are held off while the question is open, and the window is brought up to own the dialog.
        using (_suspendUpdates?.Invoke("the quit confirmation is open"))
        {
            // Surfaced first so the message box has the window as a visible owner.
            _window.Surface();

            string warning = _viewModel.State == UiState.Recording
                ? Strings.Tray_QuitWhileRecording
                : Strings.Tray_QuitIdle;

            // The watchdog note is added to both warnings.
            warning += Strings.Tray_QuitWatchdog;

            // No is the default button, and any answer but Yes, including closing the box, cancels
            // the quit.
            if (System.Windows.MessageBox.Show(_window, warning, Strings.Tray_QuitTitle, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No, AppCulture.MessageBoxOptions) != System.Windows.MessageBoxResult.Yes)
            {
                _logger.Info(LogCategory, "quit cancelled by the tester");
                return;
            }

            _logger.Warning(LogCategory, "quitting at the tester's request");
            // _quit runs inside the using, so updates stay suspended while it runs.
            _quit();
        }
    }

    private void DisposeCurrentIcon()
    {
        _currentIcon?.Dispose();
    }

    /// <summary>The view model changed: the icon, tooltip and menu follow it.</summary>
    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A change raised after Dispose is ignored, so nothing touches the disposed icon.
        if (!_disposed)
        {
            _guard.Run("refresh the tray icon", Refresh);
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unsubscribed first, so no refresh reaches the icon while it is torn down.
        _viewModel.PropertyChanged -= OnViewModelChanged;
        _guard.Cleanup("dispose the taskbar icon", _icon.Dispose);
        // The drawing icon goes after the taskbar icon that showed it.
        DisposeCurrentIcon();
    }
}
