/*
 * Starts the tray application, or runs one showcase file and quits when launched with that
 * argument. A session-local mutex lets only one copy run. A second launch signals the running copy
 * through a named event and exits. After the host starts, the code builds the helper services,
 * then the tray and update service, then the indicator and title-bar button, which need the tray
 * and view model. Some hooks fire on pool or timer threads and are marshalled to the dispatcher.
 * OnExit disposes everything and releases the mutex.
 */
using System.Windows;
using System.Windows.Threading;
using VirtualDeskManager.App.Overlay;
using VirtualDeskManager.App.Tray;
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Commands;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;
using VirtualDeskManager.Windows.Shell;

namespace VirtualDeskManager.App;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix puts the mutex in the current session's namespace, so copies in other user
    /// sessions are not blocked.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\VirtualDeskManager.SingleInstance";

    private Mutex? _singleInstance;

    private AppHost? _host;
    private TrayService? _tray;
    private MainViewModel? _viewModel;
    private TitleBarButtonWindow? _titleBarButton;
    private RememberWindowService? _remember;
    private Views.FollowMoveToast? _followToast;
    private DesktopGridService? _grid;
    private UpdateService? _updates;
    private DropDownConsoleService? _console;
    private DesktopIndicatorService? _indicator;

    /// <summary>
    /// Startup order matters: the mutex and named events come before the host, and the tray must
    /// exist before CreateDesktopIndicator, which returns early without it.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Este mismo ejecutable también arranca en modo escaparate: lo ejecuta
        // con el VDESK indicado y se apaga sin abrir la app.
        if (e.Args is ["--escaparate", string rutaVdesk])
        {
            // With OnExplicitShutdown, windows that Run opens and closes cannot end the process by
            // themselves; the explicit Shutdown after Run does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Views.Enlace.Escaparate.Run(rutaVdesk);
            Shutdown();
            return;
        }

        // A false created means another process already holds the mutex, so this copy does not own
        // it; OnExit's ReleaseMutex then throws and is caught.
        _singleInstance = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out bool created);
        if (!created)
        {
            // Already running: ask that copy to show its settings window (through
            // its Local show-settings event), then go. If it isn't reachable, just
            // say it's already running.
            if (AskRunningCopyToShowSettings())
            {
                Shutdown();
                return;
            }

            Loc.Instance.Use("auto"); // Aún no se leen los ajustes; sígase el idioma del Windows
            MessageBox.Show(
                Loc.Get("App.AlreadyRunning"),
                "Virtual Desk Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            Shutdown();
            return;
        }

        // Hooked only after the single-instance check, so a copy that exits early never logs
        // through them; _host is still null until AppHost is built.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // If the host fails to start, the user sees the message and the app shuts down before any
        // service or listener exists.
        try
        {
            _host = new AppHost();
            _host.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"{Loc.Get("App.StartupFailed")}{Environment.NewLine}{ex.Message}",
                "Virtual Desk Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // Both listeners are created before the tray, so a second launch can already be served
        // while the rest of startup runs.
        ListenForQuitSignal();
        ListenForShowSettingsSignal();
        _remember = new RememberWindowService(_host);
        var anfitrion = _host;
        // Fire-and-forget on the thread pool. The local copy keeps the lambda from reading the
        // _host field. An exception would only surface through the UnobservedTaskException
        // handler.
        _ = Task.Run(() => SendToShortcuts.RemoveAll(anfitrion.Logger));
        CreateDesktopGrid();
        CreateDropDownConsole();
        // Rule moves may trigger the follow prompt; OnRuleMovedWindow returns at once unless
        // AskToFollowRuleMoves is on.
        _host.RuleApplication.WindowMovedToAnotherDesktop += OnRuleMovedWindow;
        _viewModel = new MainViewModel(_host, Dispatcher);
        // Only the tray side is updated here; the tray-to-view-model direction goes through
        // OnPauseRules.
        _viewModel.RulesPausedChanged += (_, paused) =>
        {
            // Mirror the switch in the tray so both surfaces stay in agreement.
            if (_tray is not null)
            {
                _tray.RulesPaused = paused;
                _tray.UpdateIcon(paused);
            }
        };

        // With ShowTrayIcon off, _tray stays null. Every later _tray?. call is skipped, and no
        // desktop indicator is created.
        if (_host.Settings.ShowTrayIcon)
        {
            _tray = new TrayService();
            _tray.OpenSettingsRequested += (_, _) => ShowMainWindow();
            _tray.ReloadRequested += (_, _) => _host.ReloadConfiguration();
            _tray.ExitRequested += (_, _) => ExitApplication();
            _tray.PauseRulesChanged += (_, paused) => OnPauseRules(paused);
            _tray.CommandRequested += (_, type) => RunTrayCommand(type);
            _tray.AlwaysOpenHereRequested += (_, _) => RememberActiveWindow();
            _tray.UpdateRequested += (_, _) => _ = _updates?.InstallAsync();
            _tray.VdeskRequested += (_, _) => ShowVdesk();
        }

        // Settings are read through delegates, so the service always sees the host's current
        // settings object. Notifications fall back to the title when the text is empty. Restart
        // permission is decided from the user's idle time.
        _updates = new UpdateService(
            () => _host.Settings,
            () => _host.Configuration.SaveSettings(),
            Dispatcher,
            (titulo, texto) => _tray?.Notify(titulo, texto.Length > 0 ? texto : titulo),
            ExitApplication,
            () => VirtualDeskManager.Core.Updates.AutoUpdatePolicy.CanRestartNow(
                VirtualDeskManager.Windows.Native.UserIdle.Elapsed()),
            _host.Logger);
        // Passes the available version, or null when none is available, so the tray can update its
        // update entry.
        _updates.Changed += (_, _) => _tray?.ShowUpdate(_updates.Available?.Version);

        _viewModel.Updates = new ViewModels.UpdatesViewModel(_updates, _host);

        // Must follow tray creation and the view model assignment: the indicator needs _tray and
        // subscribes to _viewModel.
        CreateDesktopIndicator();
        CreateTitleBarButton();

        // && binds tighter than ||. With the tray on, StartMinimized false and no --minimized
        // argument, the window opens. If either is set, it stays hidden. With the tray off, the
        // window always opens, since nothing else could reach it.
        if (!_host.Settings.StartMinimized && !e.Args.Any(a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase))
            || !_host.Settings.ShowTrayIcon)
        {
            ShowVdesk();
        }
    }

    private void CreateDesktopGrid()
    {
        if (_host is null)
        {
            return;
        }

        var host = _host;
        // The grid window is created through a factory, so the service decides when to build it.
        // Prewarm below asks for it at startup.
        _grid = new DesktopGridService(
            Dispatcher,
            () => new Views.DesktopGridWindow(
                host.VirtualDesktops,
                host.WindowManager,
                ownProcessId: (uint)Environment.ProcessId,
                logger: host.Logger,
                menu: new Overlay.WindowMenu(
                    host.VirtualDesktops,
                    host.WindowManager,
                    execute: (command, target) => host.ExecuteAsync(command, CommandContext.FromUi(target))),
                acciones: new AccionesEscritorios(host)),
            host.Logger);

        host.AttachDesktopGrid(_grid);
        // Build it now while startup is quiet; otherwise the first Win+Tab builds
        // it together with the pose capture and looks like a freeze.
        _grid.Prewarm();
    }

    private void CreateDropDownConsole()
    {
        if (_host is null)
        {
            return;
        }

        // The console reads host.Settings.DropDownConsole through a delegate on each use instead
        // of keeping a copy.
        var host = _host;
        _console = new DropDownConsoleService(
            Dispatcher,
            () => host.Settings.DropDownConsole,
            host.WindowEvents,
            host.WindowManager,
            host.Logger,
            saveSettings: () => host.Configuration.SaveSettings());

        host.AttachDropDownConsole(_console);
    }

    private void CreateDesktopIndicator()
    {
        // Without a tray icon, there is nowhere to show the current desktop.
        if (_host is null || _tray is null)
        {
            return;
        }

        var host = _host;
        _indicator = new DesktopIndicatorService(
            Dispatcher,
            host.VirtualDesktops,
            host.WindowEvents,
            _tray,
            () => host.Settings.ShowDesktopInTray,
            host.Logger);

        // The null-forgiving operator holds because OnStartup assigns _viewModel before calling
        // this method.
        _viewModel!.DesktopIndicatorChanged += (_, _) => _indicator.Refresh();
        _indicator.Start();
    }

    private void CreateTitleBarButton()
    {
        if (_host is null)
        {
            return;
        }

        var host = _host;
        // After each command, the tracker is refreshed so the button's anchor reflects the
        // window's new position or desktop. ConfigureAwait(false) means that refresh may run off
        // the UI thread.
        _titleBarButton = new TitleBarButtonWindow(
            host.WindowManager,
            host.VirtualDesktops,
            execute: async (command, target) =>
            {
                var result = await host.ExecuteAsync(command, CommandContext.FromUi(target)).ConfigureAwait(false);

                host.WindowTracker.Refresh();
                return result;
            },
            openSettings: ShowMainWindow,
            style: () => host.Settings.TitleBarButton,
            remember: _remember,
            notify: message => _tray?.Notify("Virtual Desk Manager", message));

        host.WindowTracker.AnchorChanged += (_, e) =>
        {
            // The tracker signals from its own timer thread; the WPF window has
            // to be moved from the UI thread.
            Dispatcher.BeginInvoke(() => _titleBarButton?.Update(e.Anchor));
        };

        // Initial refresh so the button gets an anchor without waiting for the tracker's first
        // event; with the button off, nothing would hide it again.
        if (host.Settings.ShowTitleBarButton)
        {
            host.WindowTracker.Refresh();
        }
    }

    private void ShowMainWindow()
    {
        ShowMainWindow(null);
    }

    /// <summary>
    /// ShowVdesk does nothing when _host is null. _vdesk then stays null and the section request is
    /// dropped.
    /// </summary>
    private void ShowMainWindow(string? section)
    {
        ShowVdesk();
        _vdesk?.MostrarAjustes(section);
    }

    /// <summary>
    /// Raised by the tray's pause switch. It sets the real pause flag, then mirrors it to the view
    /// model and tray icon.
    /// </summary>
    private void OnPauseRules(bool paused)
    {
        if (_host is null)
        {
            return;
        }

        _host.RuleApplication.Paused = paused;
        if (_viewModel is not null)
        {
            // Keep the settings window's switch in step, whichever surface set it.
            Dispatcher.BeginInvoke(() => _viewModel.RulesPaused = paused);
        }

        _tray?.UpdateIcon(paused);
    }

    private void OnRuleMovedWindow(object? sender, WindowMovedEventArgs e)
    {
        // != true also covers a null _host, so no prompt appears before the host exists.
        if (_host?.Settings.AskToFollowRuleMoves != true)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            // Only one follow prompt at a time; moves reported while one is visible get no prompt.
            if (_followToast is { IsVisible: true })
            {
                return;
            }

            // El escritorio de origen de verdad es el actual, no el de la regla.
            var host = _host;
            var desktop = e.Desktop.Id;
            var origin = host.VirtualDesktops.GetCurrentDesktop();
            // No prompt when the current desktop is unknown or is already the target.
            if (origin is null || origin.Id == desktop)
            {
                return;
            }

            // Captured by both the toast callback and the guard, so accepting the prompt stops the
            // guard's corrections on its next tick.
            var accepted = false;
            _followToast = new Views.FollowMoveToast(e.Window, e.Desktop, () =>
            {
                accepted = true;
                host.Logger.Info("FollowMoveAccepted", ("Desktop", e.Desktop.Number));
                host.VirtualDesktops.SwitchToDesktop(desktop);
            })
            { DesktopId = desktop };

            // Mientras está la pregunta, vigila el escritorio actual y deshace
            // lo que no sea el aceptado.
            var guard = StartFollowGuard(host, origin.Id, desktop, () => accepted);

            _followToast.Closed += (_, _) => _followToast = null;
            _followToast.Show();
            // The guard starts only after the toast is shown, so its 15-second window matches the
            // prompt's life.
            guard.Start();
        });
    }

    /// <summary>
    /// Every 250 ms for up to 15 s, this reads the current desktop. If it has become the target
    /// before the user accepted, it switches back to origin, up to 3 times. On the fourth such
    /// jump, or a jump to any third desktop, it stops. It also stops on acceptance or timeout.
    /// </summary>
    private DispatcherTimer StartFollowGuard(
        AppHost host, Guid origin, Guid target, Func<bool> accepted)
    {
        // The timer runs on this dispatcher, so its ticks run on the UI thread alongside the
        // toast.
        var guard = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };

        var until = DateTime.UtcNow.AddSeconds(15);
        var corrections = 0;

        guard.Tick += (_, _) =>
        {
            if (accepted() || DateTime.UtcNow > until)
            {
                guard.Stop();
                return;
            }

            var now = host.VirtualDesktops.GetCurrentDesktop()?.Id;
            if (now is null || now == origin)
            {
                return;
            }

            if (now == target && corrections < 3)
            {
                corrections++;
                host.VirtualDesktops.SwitchToDesktop(origin);
                host.Logger.Info("FollowMoveGuard", ("Reason", "Windows followed the window on its own"), ("Correction", corrections));
                return;
            }

            guard.Stop();
        };

        return guard;
    }

    private void RememberActiveWindow()
    {
        if (_host is null || _remember is null)
        {
            return;
        }

        var window = TrayTargetWindow();
        // Zero means there is no tracked window and no foreground window, so there is nothing to
        // remember.
        if (window == 0)
        {
            return;
        }

        // Null means the window's desktop cannot be read with the current backend, which the
        // notice reports.
        var desktop = _remember.CurrentDesktopOf(window);
        if (desktop is null)
        {
            _tray?.Notify("Virtual Desk Manager", Loc.Get("Overlay.RequiresAdvancedBackend"));
            return;
        }

        var name = _remember.Remember(window, new WindowActions
        {
            Desktop = DesktopResolver.Describe(desktop),
        });

        // A null name means nothing was saved, and no notification is shown.
        if (name is not null)
        {
            _tray?.Notify("Virtual Desk Manager", Loc.Format("Overlay.RuleSaved", name));
        }
    }

    // La ventana a la que van los comandos de la bandeja: la última que pasó
    // por el rastreador, o la del primer plano si aún no ha pasado ninguna.
    private nint TrayTargetWindow()
    {
        var tracked = _host?.WindowTracker.LastTrackedWindow ?? 0;
        return tracked != 0 ? tracked : _host?.WindowManager.GetForegroundWindow() ?? 0;
    }

    private void RunTrayCommand(CommandType type)
    {
        if (_host is null)
        {
            return;
        }

        var host = _host;
        // The target is taken on the UI thread before the command is handed to the pool.
        var target = TrayTargetWindow();

        _ = Task.Run(async () =>
        {
            // ConfigureAwait(false) leaves the rest on a pool thread, hence the BeginInvoke for
            // the tray notice below.
            var result = await host.ExecuteAsync(new CommandDefinition(type), new CommandContext(CommandSource.Tray, target)).ConfigureAwait(false);
            if (result.Status == OperationStatus.Unsupported)
            {
                Dispatcher.BeginInvoke(() => _tray?.Notify("Virtual Desk Manager", Loc.Get("Tray.NotAvailableYet")));
            }
        });
    }

    private const string QuitEventName = @"Local\VirtualDeskManager.Quit";

    private EventWaitHandle? _quitSignal;
    private RegisteredWaitHandle? _quitWait;

    /// <summary>
    /// Listens for the second instance's "quit the running one" request. A named
    /// manual-reset event instead of window messages keeps this process free of
    /// any Win32 window classes.
    /// </summary>
    private void ListenForQuitSignal()
    {
        try
        {
            // Manual-reset, so once set it stays signalled. executeOnlyOnce: true is enough, since
            // the app exits after the first signal.
            _quitSignal = new EventWaitHandle(initialState: false, EventResetMode.ManualReset, QuitEventName);
            _quitWait = ThreadPool.RegisterWaitForSingleObject(
                _quitSignal,
                (_, timedOut) =>
                {
                    if (!timedOut)
                    {
                        // The wait callback runs on a pool thread; ExitApplication closes windows,
                        // so it has to run on the dispatcher.
                        _ = Dispatcher.BeginInvoke(ExitApplication);
                    }
                },
                state: null,
                millisecondsTimeOutInterval: -1,
                executeOnlyOnce: true);
        }
        catch (Exception ex)
        {
            _host?.Logger.Warn("NativeApiError", ex.Message, ("Where", "ListenForQuitSignal"));
        }
    }

    private const string ShowSettingsEventName = @"Local\VirtualDeskManager.ShowSettings";

    private EventWaitHandle? _showSignal;
    private RegisteredWaitHandle? _showWait;
    private Views.Enlace.VentanaVdesk? _vdesk;
    /// <summary>
    /// Created once on the first ShowVdesk and reused each time the window is reopened.
    /// </summary>
    private DatosVentana? _datosVentana;

    /// <summary>
    /// Listens for a second launch asking this (already running) copy to bring its
    /// settings window forward instead of just reporting "already running".
    /// Uses its own named local auto-reset event, no window messages.
    /// </summary>
    private void ListenForShowSettingsSignal()
    {
        try
        {
            // Auto-reset with executeOnlyOnce: false: each Set wakes the callback once and resets,
            // so every later launch is served again.
            _showSignal = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ShowSettingsEventName);
            _showWait = ThreadPool.RegisterWaitForSingleObject(
                _showSignal,
                (_, timedOut) =>
                {
                    if (!timedOut)
                    {
                        // The explicit Action picks the parameterless overload of ShowMainWindow,
                        // since the method group is overloaded.
                        _ = Dispatcher.BeginInvoke(new Action(ShowMainWindow));
                    }
                },
                state: null,
                millisecondsTimeOutInterval: -1,
                executeOnlyOnce: false);
        }
        catch (Exception ex)
        {
            _host?.Logger.Warn("NativeApiError", ex.Message, ("Where", "ListenForShowSettingsSignal"));
        }
    }

    /// <summary>
    /// Abre la ventana del VDESK, o la lleva al frente si ya está abierta.
    /// </summary>
    private void ShowVdesk()
    {
        if (_host is null)
        {
            return;
        }

        var existente = _vdesk;
        // Checking IsLoaded as well as null means only a window that has loaded is reused.
        if (existente is not null && existente.IsLoaded)
        {
            if (existente.WindowState == WindowState.Minimized)
            {
                existente.WindowState = WindowState.Normal;
            }

            existente.Activate();
            return;
        }

        var host = _host;
        _datosVentana ??= new DatosVentana(host, seccion => ShowMainWindow(seccion), _viewModel);

        var vm = new VentanaVdeskViewModel(_datosVentana);
        // The view model is set in OnStartup before any path that reaches here, so this throw
        // guards an ordering error.
        var ajustes = _viewModel ?? throw new InvalidOperationException("Sin modelo de los ajustes.");

        _vdesk = new Views.Enlace.VentanaVdesk(vm, null, () => new Views.Settings.PanelAjustes(ajustes));
        // Clearing the field on close makes the next ShowVdesk build a fresh window.
        _vdesk.Closed += (_, _) => _vdesk = null;
        _vdesk.Show();
    }

    /// <summary>
    /// Asks an already-running copy to show its settings window. Returns false if
    /// no running copy is reachable (nothing to signal), so the caller can fall
    /// back to the generic "already running" notice.
    /// </summary>
    private static bool AskRunningCopyToShowSettings()
    {
        try
        {
            // OpenExisting throws WaitHandleCannotBeOpenedException when no running copy created
            // the event.
            using var signal = EventWaitHandle.OpenExisting(ShowSettingsEventName);
            return signal.Set();
        }
        catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or System.IO.IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The title-bar button and VDESK windows are closed explicitly before Shutdown.
    /// </summary>
    private void ExitApplication()
    {
        if (_titleBarButton is not null)
        {
            _titleBarButton.Close();
            _titleBarButton = null;
        }

        // El VDESK no es la ventana principal: Shutdown no lo cerraría solo.
        _vdesk?.Close();

        Shutdown();
    }

    /// <summary>
    /// Wait registrations are removed before their handles are disposed. The host is disposed after
    /// the services built from it.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _quitWait?.Unregister(waitObject: null);
        _quitSignal?.Dispose();
        _showWait?.Unregister(waitObject: null);
        _showSignal?.Dispose();
        _indicator?.Dispose();
        _console?.Dispose();
        _grid?.Dispose();
        _updates?.Dispose();
        _tray?.Dispose();
        _host?.Dispose();

        if (_singleInstance is not null)
        {
            try
            {
                // Throws ApplicationException when this thread does not own the mutex, as in a
                // second copy whose created was false.
                _singleInstance.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Already released or owned elsewhere — nothing to do at shutdown.
            }

            _singleInstance.Dispose();
        }

        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _host?.Logger.Error("UnhandledUiException", e.Exception);

        // Marking it handled keeps the dispatcher running after a UI exception instead of ending
        // the app.
        e.Handled = true;
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may not be an Exception, in which case null is logged; this handler
        // cannot stop the process from ending.
        _host?.Logger.Error("UnhandledException", e.ExceptionObject as Exception);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        _host?.Logger.Error("UnobservedTaskException", e.Exception);
        // Marking it observed keeps the exception from being escalated further.
        e.SetObserved();
    }
}
