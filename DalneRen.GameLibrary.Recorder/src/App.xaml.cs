using System;
using System.Linq;
using DalneRen.GameLibrary.Core.Configuration;
using DalneRen.GameLibrary.Core.Diagnostics;
using DalneRen.GameLibrary.Recorder.Localization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DalneRen.GameLibrary.Recorder;

/// <summary>
/// The recorder agent's entry point and lifecycle.
///
/// <para>The app stays resident: closing or hiding the window leaves the process — and the agent
/// inside it — running, with recording driven from the tray icon.</para>
///
/// <para>One instance: a machine-wide mutex decides whether this launch runs the agent. A later
/// launch that passes --show asks the running instance to surface its window through a named
/// event, then exits.</para>
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The recorder agent's own mutex name: one agent per machine.
    /// </summary>
    internal const string SingleInstanceMutexName = @"Global\6Labs.GameLibrary.Recorder";

    /// <summary>
    /// The event a later launch signals so the resident instance surfaces its window.
    /// </summary>
    private const string SurfaceWindowEventName = @"Local\6Labs.GameLibrary.Recorder.Surface";

    private const string LogCategory = "app";

    private ILogger _logger = NullLogger.Instance;
    private Guarded.Scope _guard = Guarded.For(NullLogger.Instance, LogCategory);
    private FileLogger? _fileLogger;
    private Mutex? _instanceMutex;
    private bool _ownsInstanceMutex;

    private EventWaitHandle? _surfaceSignal;
    private RegisteredWaitHandle? _surfaceRegistration;

    private RecorderAgent? _agent;
    private ShellViewModel? _viewModel;
    private TrayIconHost? _tray;
    private MainWindow? _window;

    private bool _startupCompleted;

    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        // Registered before anything else runs, so a fault during startup still reaches the
        // handlers.
        RegisterProcessLevelHandlers();
        base.OnStartup(e);

        // Closing or hiding the window never ends the process; only an explicit Shutdown call
        // does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Until this runs, _logger and _guard are null implementations. Culture and the mutex
        // check come after it so they can log.
        StartLogging();
        ApplyCulture(e.Args);

        // The two faces: the UI face for the chrome, the mono face for captured figures.
        Resources["UiFont"] = new System.Windows.Media.FontFamily(AppCulture.UiFontChain);
        Resources["FigureFont"] = new System.Windows.Media.FontFamily(AppCulture.FigureFontChain);

        if (!TryClaimSingleInstance())
        {
            if (HasSwitch(e.Args, "show"))
            {
                SurfaceTheRunningInstance();
            }
            else
            {
                // An unasked second launch leaves the resident instance exactly as it is;
                // --show stays the explicit request for the window.
                _logger.Info(
                    LogCategory,
                    @"another agent already holds the mutex and this launch passed no --show, " +
                    "so the running instance is left alone rather than pulled in front of the game");
            }

            // OnExit still runs for this launch, but with _ownsInstanceMutex false it only
            // disposes the mutex handle.
            Shutdown();
            return;
        }

        // Listening starts before composition. A request that arrives before the window exists
        // does nothing, since SurfaceWindow tolerates a null window.
        ListenForSurfaceRequests();

        // A failure here would leave the agent running with no tray icon and no window, so the
        // process stops instead.
        if (!_guard.Run("compose the agent and UI", () =>
            {
                // The path is passed as a delegate, so the agent reads the logger's path when it
                // needs it rather than a value taken now.
                _agent = new RecorderAgent(Dispatcher, _logger, () => _fileLogger?.CurrentFilePath);
                // Subscribed before Start, so a warning raised during Start still reaches the
                // handler.
                _agent.EnvironmentWarningRaised += OnEnvironmentUnusable;
                _agent.QuitRequested += OnQuitRequestedForUpdate;
                _agent.Start();

                _viewModel = new ShellViewModel(_agent, Dispatcher);
                _window = new MainWindow(_viewModel, _logger);

                _tray = new TrayIconHost(
                    _viewModel,
                    _logger,
                    _window,
                    QuitFromTray,
                    OnTrayUnavailable,
                    _agent.SuspendUpdates);
            }))
        {
            _logger.Error(
                LogCategory,
                "startup did not complete, so the agent is shutting down rather than running " +
                "without a window or tray icon. The Scheduled Task starts the agent at sign-in " +
                "only, so there is no automatic retry: relaunch it from the Start menu.");
            Shutdown();
            return;
        }

        // The dispatcher fault handler reads this to choose between shutting down and containing
        // the fault.
        _startupCompleted = true;

        if (ShouldShowWindow(e.Args))
        {
            SurfaceWindow();
        }
        else
        {
            _logger.Info(LogCategory, "started to the tray; the window is not shown");
        }
    }

    /// <summary>
    /// The notification area would not take the tray icon, so the app surfaces the window instead:
    /// without it the agent would run with no visible surface at all.
    /// </summary>
    private void OnTrayUnavailable()
    {
        _logger.Warning(
            LogCategory,
            "the notification area would not accept the tray icon, so the window is being " +
            "shown instead — otherwise this agent would be running with no visible surface at all",
            exception: null);

        SurfaceWindow();
    }

    /// <summary>
    /// The agent found its environment unusable, so the window surfaces rather than staying
    /// hidden in the tray. A window already on screen is left where it is.
    /// </summary>
    private void OnEnvironmentUnusable()
    {
        _guard.Run("surface the environment warning", () =>
        {
            if (_window is { IsVisible: true })
            {
                return;
            }

            SurfaceWindow();
        });
    }

    /// <summary>
    /// Whether startup should surface the window: an explicit request, an environment warning,
    /// or an agent that is not configured yet.
    /// </summary>
    private bool ShouldShowWindow(string[] args)
    {
        if (HasSwitch(args, "show"))
        {
            return true;
        }

        if (_agent?.EnvironmentWarning is not null)
        {
            return true;
        }

        // A null agent means no reason to show the window here.
        return _agent is not null && !_agent.Config.IsConfigured;
    }

    /// <summary>
    /// Applies the UI culture chosen from the arguments and logs the choice.
    /// </summary>
    private void ApplyCulture(string[] args)
    {
        _guard.Run("apply the UI culture", () =>
        {
            AppCulture.Choice choice = AppCulture.Apply(args);

            if (choice.Problem is { } complaint)
            {
                _logger.Warning(LogCategory, complaint);
            }

            _logger.Info(
                LogCategory,
                $"ui culture {choice.Culture.Name} (from {choice.Source}); " +
                $"formats {System.Globalization.CultureInfo.CurrentCulture.Name}");
        });
    }

    /// <summary>
    /// Whether a switch was passed, recognised in the spellings <c>--name</c>, <c>-name</c>
    /// and <c>/name</c>.
    /// </summary>
    private static bool HasSwitch(string[] args, string name) =>
        args.Any(argument =>
            argument.Equals($"--{name}", StringComparison.OrdinalIgnoreCase) ||
            argument.Equals($"/{name}", StringComparison.OrdinalIgnoreCase) ||
            argument.Equals($"-{name}", StringComparison.OrdinalIgnoreCase));

    private void RegisterProcessLevelHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    /// <summary>
    /// UI-thread faults: logged and contained, so one throw cannot silently halt recording.
    /// </summary>
    private void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _logger.Error(
            LogCategory,
            @"unhandled exception on the dispatcher: " + Hresult.Describe(e.Exception),
            e.Exception);
        _logger.Flush();

        // Marking the fault handled keeps the dispatcher running. The branch below decides whether
        // the process then stops.
        e.Handled = true;

        if (!_startupCompleted)
        {
            _logger.Error(
                LogCategory,
                "this fault happened before the UI existed, so the agent is shutting down rather " +
                "than running invisibly. The Scheduled Task starts the agent at sign-in only, so " +
                "there is no automatic retry: relaunch it from the Start menu.");
            _logger.Flush();

            // Swallowing the throw here would leave the agent running with no tray icon and no
            // window; Shutdown runs OnExit, so every resource built before the fault is released.
            _guard.Run("shut down after a pre-UI fault", Shutdown);
            return;
        }

        _guard.Run(
            "note a contained dispatcher fault",
            () => _agent?.NoteContainedFault(
                "Something inside the recorder failed and was contained: " + e.Exception.Message +
                ". Recording was not interrupted. The log has the detail."));
    }

    /// <summary>
    /// Logs and flushes a fault the dispatcher handler cannot see.
    /// </summary>
    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is not guaranteed to be an Exception, so both shapes are logged.
        Exception? exception = e.ExceptionObject as Exception;

        _logger.Error(
            LogCategory,
            $"FATAL unhandled exception, terminating={e.IsTerminating}: " +
            (exception is not null
                ? Hresult.Describe(exception)
                : e.ExceptionObject?.ToString() ?? "(no exception object)"),
            exception);

        // When IsTerminating is true, the process ends after this handler, so buffered log lines
        // are written now.
        _logger.Flush();
    }

    /// <summary>
    /// A task's fault nobody observed: logged, then marked observed.
    /// </summary>
    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        _logger.Error(
            LogCategory,
            @"unobserved task exception: " + Hresult.Describe(e.Exception),
            e.Exception);

        _logger.Flush();
        // Marking it observed stops the runtime's unobserved-task policy from escalating it.
        e.SetObserved();
    }

    private void StartLogging()
    {
        try
        {
            _fileLogger = new FileLogger(AgentPaths.Logs);
            _logger = _fileLogger;
            // The guard is rebuilt so guarded steps log to the file rather than to the null
            // logger.
            _guard = Guarded.For(_logger, LogCategory);
        }
        catch (Exception)
        {
            // No place to log — and without this guard the exception would escape OnStartup and
            // kill the process over the one facility that must never be able to.
            _logger = NullLogger.Instance;
        }
    }

    /// <summary>
    /// Creates the named instance mutex, returning whether this process owns it.
    /// False means another agent is already running and this launch should defer to it.
    /// </summary>
    private bool TryClaimSingleInstance()
    {
        try
        {
            // The Global\ prefix makes the mutex visible across sessions. Ownership is granted
            // only when createdNew is true, which is why OnExit releases it only in that case.
            _instanceMutex = new Mutex(
                initiallyOwned: true,
                SingleInstanceMutexName,
                createdNew: out bool createdNew);

            _ownsInstanceMutex = createdNew;

            if (!createdNew)
            {
                _logger.Info(
                    LogCategory,
                    $"the agent is already running (mutex {SingleInstanceMutexName} " +
                    "is held); surfacing that instance and exiting");
            }

            return createdNew;
        }
        catch (UnauthorizedAccessException)
        {
            // Another session's agent holds the mutex: only one agent runs across the machine,
            // so this session's launch defers to it.
            _logger.Warning(
                LogCategory,
                "the single-instance mutex exists in another session, so this session " +
                "will not run an agent. Only one agent runs per machine.",
                exception: null);

            // This launch runs no agent, the same as when another instance in this session holds
            // the mutex.
            return false;
        }
        catch (Exception exception)
        {
            // Refuse to start rather than run unguarded: a second agent over the same queue is
            // duplicate uploads and a torn install.
            _logger.Error(
                LogCategory,
                "could not claim the single-instance mutex, so this process will NOT start. " +
                "Running a second agent over the same queue risks duplicate uploads and a " +
                "corrupted install. The Scheduled Task starts the agent at sign-in only, so " +
                "there is no automatic retry: if no agent is running, relaunch it from the " +
                "Start menu.",
                exception);

            return false;
        }
    }

    /// <summary>
    /// Asks the running instance to surface its window. Fired and forgotten.
    /// </summary>
    private void SurfaceTheRunningInstance()
    {
        _guard.Run("signal the running instance", () =>
        {
            using EventWaitHandle signal = EventWaitHandle.OpenExisting(SurfaceWindowEventName);
            signal.Set();
        });
    }

    /// <summary>
    /// Registers the thread-pool wait that surfaces the window when another launch signals
    /// (SurfaceTheRunningInstance). The callback only posts to the dispatcher; the actual Show and
    /// Activate have to run on the window's own thread.
    /// </summary>
    private void ListenForSurfaceRequests()
    {
        _guard.Run("create the surface-window signal", () =>
        {
            // AutoReset: each Set releases one wait and resets, so one second launch produces one
            // surface request. The Local\ prefix confines the event to this session.
            _surfaceSignal = new EventWaitHandle(
                initialState: false,
                EventResetMode.AutoReset,
                SurfaceWindowEventName);

            // With executeOnlyOnce false, the wait re-arms after every signal until it is
            // unregistered in OnExit.
            _surfaceRegistration = ThreadPool.RegisterWaitForSingleObject(
                _surfaceSignal,
                callBack: (_, _) => OnSurfaceRequested(),
                state: null,
                millisecondsTimeOutInterval: Timeout.Infinite,
                executeOnlyOnce: false);
        });
    }

    private void OnSurfaceRequested() =>
        _guard.Run("post a surface request", () =>
            Dispatcher.BeginInvoke(new Func<bool>(() => _guard.Run(
                "surface the window for a second launch",
                SurfaceWindow))));

    private void SurfaceWindow() => _window?.Surface();

    /// <summary>User-requested exit from the tray. Closing the window does not exit — this is the way to end the agent.</summary>
    private void QuitFromTray()
    {
        _logger.Info(LogCategory, "shutting down at the tester's request");

        if (_window is not null)
        {
            // Without this the window would only hide during Shutdown.
            _window.AllowClose = true;
        }

        Shutdown();
    }

    /// <summary>
    /// The agent asked to exit so a staged update can apply.
    /// </summary>
    private void OnQuitRequestedForUpdate(string reason)
    {
        _guard.Run("quit to apply an update", () =>
        {
            _logger.Info(LogCategory, "shutting down to apply an update: " + reason);

            if (_window is not null)
            {
                _window.AllowClose = true;
            }

            Shutdown();
        });
    }

    /// <inheritdoc />
    protected override void OnExit(ExitEventArgs e)
    {
        _logger.Info(LogCategory, $"exiting, code {e.ApplicationExitCode}");

        if (_agent is not null)
        {
            // Unhooked before disposal, so the agent cannot raise events into a closing app.
            _agent.EnvironmentWarningRaised -= OnEnvironmentUnusable;
            _agent.QuitRequested -= OnQuitRequestedForUpdate;
        }

        // Each release runs behind its own guard, so one throw cannot skip the steps after it.

        // Recording and the final harvest first, while the window is still alive.
        _guard.Cleanup("dispose the agent", () => _agent?.Dispose());

        _guard.Cleanup("dispose the tray icon", () => _tray?.Dispose());

        _guard.Cleanup("dispose the view model", () => _viewModel?.Dispose());

        // Allow the close, so the window does not just hide.
        _guard.Cleanup("close the window", () =>
        {
            if (_window is null)
            {
                return;
            }

            _window.AllowClose = true;
            _window.Close();
        });

        // Stop listening before the mutex goes.
        _guard.Cleanup("unregister the surface wait", () =>
        {
            if (_surfaceRegistration is null)
            {
                return;
            }

            using ManualResetEvent drained = new(false);

            // The event is signalled once any running callback has finished. The wait is capped at
            // 2 s so exit cannot hang on it.
            if (_surfaceRegistration.Unregister(drained))
            {
                drained.WaitOne(TimeSpan.FromSeconds(2));
            }

            _surfaceRegistration = null;
        });

        _guard.Cleanup("dispose the surface signal", () => _surfaceSignal?.Dispose());

        // The instance mutex goes last: until then a late second launch defers to this one.
        if (_ownsInstanceMutex)
        {
            // Only the thread that owns the mutex may release it, and this thread owns it only
            // when it created it.
            _guard.Cleanup("release the instance mutex", () => _instanceMutex?.ReleaseMutex());
        }

        _guard.Cleanup("dispose the instance mutex", () => _instanceMutex?.Dispose());

        // Everything the cleanups above logged must reach disk before the stream closes.
        _logger.Flush();

        // Nothing may log after this. base.OnExit follows and does not use the logger here.
        _fileLogger?.Dispose();

        base.OnExit(e);
    }
}
