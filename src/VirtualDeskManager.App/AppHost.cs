using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Backup;
using VirtualDeskManager.Core.Commands;
using VirtualDeskManager.Core.Commands.Handlers;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Desktops;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Layout;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;
using VirtualDeskManager.Core.Zones;
using VirtualDeskManager.Windows.Events;
using VirtualDeskManager.Windows.Hotkeys;
using VirtualDeskManager.Windows.Messaging;
using VirtualDeskManager.Windows.Navigation;
using VirtualDeskManager.Windows.Overlay;
using VirtualDeskManager.Windows.Startup;
using VirtualDeskManager.Windows.VirtualDesktops;
using VirtualDeskManager.Windows.Windows;

namespace VirtualDeskManager.App;

/// <summary>
/// Wires every service together and owns their lifetimes.
///
/// <para>Creating and configuring things lives here and nowhere else; behaviour lives in the
/// services. Reloading configuration does not rebuild the message loop, the COM services or
/// the overlay window – it re-reads the files and re-applies them.</para>
/// </summary>
public sealed class AppHost : IDisposable
{
    private readonly uint _ownProcessId;

    public AppHost(string? configurationDirectory = null)
    {
        // Cached as a uint so the window layout, rule and title bar services can recognise and
        // skip windows owned by this process.
        _ownProcessId = (uint)Environment.ProcessId;

        Paths = new ConfigurationPaths(configurationDirectory);
        // The log, configuration and backup services below write into these folders, so they must
        // exist before any of them is built.
        Paths.EnsureCreated();

        Logger = new FileAppLogger(Paths.Logs);
        Configuration = new JsonConfigurationService(Paths, Logger);

        // History is wired only after the backup service is constructed.
        Backup = new ConfigurationBackupService(
            Paths,
            () => Configuration.Settings.Backup,
            typeof(AppHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
            Logger);
        // Set after construction because the backup service reads settings through a lambda that
        // goes through Configuration, so each needs the other.
        Configuration.History = Backup;
    }

    public ConfigurationPaths Paths { get; }
    public FileAppLogger Logger { get; }
    public JsonConfigurationService Configuration { get; }
    public ConfigurationBackupService Backup { get; }

    public Win32MessageLoop MessageLoop { get; private set; } = null!;
    public IWindowManager WindowManager { get; private set; } = null!;
    public IVirtualDesktopService VirtualDesktops { get; private set; } = null!;
    public IDesktopNavigationService Navigation { get; private set; } = null!;
    public HotkeyManager Hotkeys { get; private set; } = null!;
    public WinEventWindowEventService WindowEvents { get; private set; } = null!;
    public ActiveWindowTracker WindowTracker { get; private set; } = null!;
    public RuleEngine RuleEngine { get; private set; } = null!;
    public RuleApplicationService RuleApplication { get; private set; } = null!;
    public CommandDispatcher Commands { get; private set; } = null!;
    public IStartupService Startup { get; private set; } = null!;
    public DesktopLayoutService DesktopLayout { get; private set; } = null!;
    public WindowLayoutService WindowLayout { get; private set; } = null!;
    public ZoneSnapService ZoneSnap { get; private set; } = null!;
    public TaskbarBadgeService TaskbarBadges { get; private set; } = null!;
    public WindowEdgeKeeper ZoneEdges { get; private set; } = null!;
    public IDesktopGridView? DesktopGrid { get; private set; }
    public IDropDownConsole? DropDownConsole { get; private set; }

    public AppSettings Settings => Configuration.Settings;

    public event EventHandler? ConfigurationChanged;

    // ------------------------------------------------------------------ start

    public void Start()
    {
        // Start is one-shot; a second call would create a second message loop and register every
        // hotkey twice.
        if (_started) return;
        _started = true;

        // Settings must be loaded before anything reads them, including logging level and language
        // just below.
        Configuration.Load();
        ApplyLoggingSettings();
        ApplyLanguage();

        // Set before any hotkey is registered or migrated so that display text resolves key names.
        HotkeyDefinition.KeyNameResolver = KeyNames.Resolve;

        // ----- platform services ---------------------------------------------

        MessageLoop = new Win32MessageLoop(Logger);
        WindowManager = new Win32WindowManager(Logger);
        VirtualDesktops = VirtualDesktopServiceFactory.Create(Logger);

        // The fallback choice is read once here, so changing DesktopNavigation takes effect
        // only after a restart, not on ReloadConfiguration.
        Navigation = new DesktopNavigationService(
            VirtualDesktops,
            new SendInputDesktopNavigationService(
                Configuration.Settings.DesktopNavigation == DesktopNavigationMode.SendInput,
                Logger));

        DesktopLayout = new DesktopLayoutService(VirtualDesktops, Configuration, Logger);
        Startup = new RegistryStartupService(Logger);

        // ----- commands -------------------------------------------------------

        Commands = new CommandDispatcher(Logger);
        Commands.Register(new ToggleAlwaysOnTopCommandHandler(WindowManager, Logger));
        Commands.Register(new SwitchDesktopCommandHandler(Navigation));
        Commands.Register(new TaskViewCommandHandler(new TaskViewService(Logger)));
        Commands.Register(new DesktopCommandHandler(WindowManager, VirtualDesktops, () => Configuration.Settings.FollowMovedWindow, Logger));
        // Shared by the zone command handler and ZoneSnap so both work against the same edge
        // state.
        ZoneEdges = new WindowEdgeKeeper(WindowManager);
        Commands.Register(new ZoneCommandHandler(WindowManager, () => Configuration.Settings.Zones, ZoneEdges, Logger));
        // The lambda reads WindowLayout when the command runs, so registering it before
        // WindowLayout is assigned is fine.
        Commands.Register(new WindowLayoutCommandHandler(() => WindowLayout.Restore(automatic: false), Logger));

        // ----- hotkeys --------------------------------------------------------

        Hotkeys = new HotkeyManager(MessageLoop, Logger);
        Hotkeys.HotkeyTriggered += OnHotkeyTriggered;

        // Migrations must run before RegisterHotkeys so newly added defaults are registered in
        // this same launch.
        AddMissingDefaultHotkeys();
        RegisterHotkeys();

        // Created before the event service's initial snapshot can deliver a move.
        WindowLayout = new WindowLayoutService(System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher,
            WindowManager,
            new WindowLayoutRepository(Paths, Logger),
            () => Configuration.Settings.WindowLayout,
            MessageLoop,
            _ownProcessId,
            Logger);

        ZoneSnap = new ZoneSnapService(
            System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher,
            WindowManager,
            () => Configuration.Settings.Zones,
            MessageLoop,
            ZoneEdges,
            Logger);

        WindowEvents = new WinEventWindowEventService(MessageLoop, WindowManager, Logger);
        RuleEngine = new RuleEngine(Logger);
        RuleEngine.SetRules(Configuration.Rules);

        RuleApplication = new RuleApplicationService(
            RuleEngine, WindowManager, VirtualDesktops, WindowEvents, _ownProcessId, logger: Logger);

        WindowTracker = new ActiveWindowTracker(MessageLoop, WindowManager, _ownProcessId, Logger);
        // WindowTracker is non-null from here on, so the null guard in ApplyTitleBarButtonSettings
        // no longer returns early.
        ApplyTitleBarButtonSettings();

        TaskbarBadges = new TaskbarBadgeService(
            System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher,
            WindowManager,
            VirtualDesktops,
            () => Configuration.Settings.TaskbarBadges,
            Logger);

        // Event delivery starts only after every consumer of WindowEvents has been constructed.
        WindowEvents.Start();

        // Restore the desktops we expect to exist BEFORE applying rules. A rule sends
        // windows to desktop names, and those desktops may not have been created yet
        // in a brand-new virtual desktop set.
        RestoreDesktopLayout();

        WindowLayout.Start();
        ZoneSnap.Apply();
        RuleApplication.Start();
        // A badge failure is logged and swallowed so it cannot abort startup after the other
        // services are already running.
        try { TaskbarBadges.Apply(); }
        catch (Exception ex) { Logger.Error("CommandFailed", ex, ("Where", "TaskbarBadges")); }

        if (Configuration.Settings.ApplyRulesOnStartup)
        {
            // Sweeps every window the user already has open. Run as background work so
            // a slow virtual-desktop backend cannot delay the rest of startup.
            _ = Task.Run(() =>
            {
                try { RuleApplication.ApplyToExistingWindows(); }
                catch (Exception ex) { Logger.Error("RuleFailed", ex, ("Where", "ApplyToExistingWindows")); }
            });
        }

        Logger.Info("ApplicationStarted",
            ("Version", AppVersion.Display),
            ("Backend", VirtualDesktops.BackendName),
            ("Configuration", Paths.Root));
    }

    /// <summary>Reloads settings, hotkeys and rules from disk and re-applies them.</summary>
    public void ReloadConfiguration()
    {
        // Only file-backed state is re-read; platform services built in Start stay as they are.
        Configuration.Reload();
        ApplyLoggingSettings();
        ApplyLanguage();

        // Everything is unregistered first so removed or rebound shortcuts do not keep their old
        // system registration.
        Hotkeys.UnregisterAll();
        RegisterHotkeys();

        RuleEngine.SetRules(Configuration.Rules);
        ApplyTitleBarButtonSettings();
        // Null-conditional because a reload can happen before Start has created ZoneSnap.
        ZoneSnap?.Apply();
        TaskbarBadges?.Apply();
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Runs a command as if it came from the given source.</summary>
    public Task<OperationResult> ExecuteAsync(CommandDefinition command, CommandContext context)
        => Commands.DispatchAsync(command, context);

    public Task<OperationResult> ExecuteAsync(CommandType type, CommandSource source)
        => Commands.DispatchAsync(new CommandDefinition(type), new CommandContext(source));

    // ---------------------------------------------------------------- helpers

    private void RegisterHotkeys()
    {
        // Must be set before Register so each hotkey is registered under the current interception
        // mode.
        Hotkeys.InterceptReserved = Configuration.Settings.InterceptReservedHotkeys;

        foreach (var hotkey in Configuration.Hotkeys)
            Hotkeys.Register(hotkey);

        // Runs after the loop so the hook sees the complete set of registered combinations.
        Hotkeys.ApplyHookedCombinations();
    }

    private void RestoreDesktopLayout()
    {
        try
        {
            var outcome = DesktopLayout.Restore();

            // A skipped restore leaves the stored baseline untouched rather than overwriting it
            // with the live state.
            if (outcome.Skipped)
            {
                Logger.Debug("DesktopOperation",
                    ("Operation", "RestoreLayout"), ("Skipped", outcome.Reason ?? "?"));
            }
            else if (outcome.Created == 0 && outcome.Renamed == 0)
            {
                // Nothing had to change - capture the live state as the baseline so the
                // first "Restore" after a manual edit has something to restore from.
                DesktopLayout.Remember();
            }
        }
        catch (Exception ex)
        {
            Logger.Error("DesktopOperationFailed", ex, ("Where", "RestoreDesktopLayout"));
        }
    }

    // ----------------------------------------------------------------- attach

    /// <summary>
    /// Connects the desktop grid view and registers the command that opens it.
    ///
    /// <para>Called from the UI once the view exists, so the core never depends on
    /// WPF. Registering the command here means the very same handler opens the grid
    /// from the tray, a hotkey and the command line.</para>
    /// </summary>
    public void AttachDesktopGrid(IDesktopGridView grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        DesktopGrid = grid;

        // Each attach adds another handler; call it once per view.
        Commands.Register(new DesktopGridCommandHandler(grid));
    }

    public void AttachDropDownConsole(IDropDownConsole console)
    {
        ArgumentNullException.ThrowIfNull(console);
        DropDownConsole = console;

        Commands.Register(new DropDownConsoleCommandHandler(console));
    }

    /// <summary>
    /// Registers hotkeys that exist in the app but are missing from an older installation's
    /// <c>hotkeys.json</c>. Each migration runs exactly once, keyed off a flag in
    /// <c>settings.json</c>, so a user who deliberately deletes a shortcut is not given it
    /// back on the next launch.
    /// </summary>
    private void AddMissingDefaultHotkeys()
    {
        // A copy, so the repair and add migrations can edit the list before it is saved back.
        var current = Configuration.Hotkeys.ToList();

        // Corrections to the SHIPPED defaults, applied to every install rather than
        // gated on a settings.json flag.
        var repaired = HotkeyMigrations.RepairNumberedDesktopHotkeys(current).ToList();
        repaired.AddRange(HotkeyMigrations.RepairDropDownConsoleHotkey(current));

        if (repaired.Count > 0)
        {
            // Repairs are saved and the list re-read so the add migrations below see the corrected
            // keys, not the shipped ones.
            Configuration.SaveHotkeys(current);
            Logger.Info("ConfigurationSaved",
                ("Moved", repaired.Count),
                ("What", "shortcuts that shipped on the wrong keys, moved to the right ones"),
                ("Which", string.Join(", ", repaired.Select(h => $"{h.Id} -> {h.DisplayText}"))));
            current = Configuration.Hotkeys.ToList();
        }

        var added = new List<HotkeyDefinition>();

        if (!Configuration.Settings.NumberedDesktopHotkeysAdded)
        {
            added.AddRange(HotkeyMigrations.AddNumberedDesktopHotkeys(current));
            // The flag is set even when nothing was added, so the migration never runs again.
            Configuration.Settings.NumberedDesktopHotkeysAdded = true;
        }

        if (!Configuration.Settings.TaskViewHotkeysAdded)
        {
            added.AddRange(HotkeyMigrations.AddTaskViewHotkeys(current));
            Configuration.Settings.TaskViewHotkeysAdded = true;
        }

        if (!Configuration.Settings.DesktopGridHotkeyAdded)
        {
            added.AddRange(HotkeyMigrations.AddDesktopGridHotkeys(current));
            Configuration.Settings.DesktopGridHotkeyAdded = true;
        }

        if (!Configuration.Settings.DropDownConsoleHotkeyAdded)
        {
            added.AddRange(HotkeyMigrations.AddDropDownConsoleHotkeys(current));
            Configuration.Settings.DropDownConsoleHotkeyAdded = true;
        }

        if (!Configuration.Settings.DropDownConsolePinHotkeyAdded)
        {
            added.AddRange(HotkeyMigrations.AddDropDownConsolePinHotkeys(current));
            Configuration.Settings.DropDownConsolePinHotkeyAdded = true;
        }

        // Written unconditionally, so a no-op run still records the flags.
        Configuration.SaveSettings();

        // Hotkeys are only rewritten when something was actually added, leaving the file untouched
        // otherwise.
        if (added.Count == 0) return;

        Configuration.SaveHotkeys(current);

        Logger.Info("ConfigurationSaved",
            ("Added", added.Count),
            ("What", string.Join(", ", added.Select(h => h.Id))));
    }

    private void ApplyLoggingSettings()
    {
        var logging = Configuration.Settings.Logging;

        // None disables logging entirely, because no message can reach that threshold.
        Logger.MinimumLevel = logging.Enabled ? logging.Level : LogLevel.None;
    }

    public void ApplyHotkeys(IEnumerable<HotkeyDefinition> hotkeys)
    {
        // Saved before re-registering, so RegisterHotkeys reads the new set back from
        // Configuration.Hotkeys.
        Configuration.SaveHotkeys(hotkeys);
        Hotkeys.UnregisterAll();
        RegisterHotkeys();
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyRules(IEnumerable<WindowRule> rules)
    {
        Configuration.SaveRules(rules);
        // Rules are re-read from Configuration rather than taken from the argument, so the engine
        // sees exactly what was saved.
        RuleEngine.SetRules(Configuration.Rules);
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Starts or stops the title bar button overlay and applies its current placement.
    /// Called at startup and again after every settings change.
    /// </summary>
    public void ApplyTitleBarButtonSettings()
    {
        if (WindowTracker is null) return;

        // Normalised first so the tracker never receives an out-of-range size.
        Configuration.Settings.TitleBarButton.Normalise();

        WindowTracker.ExtraOffset = Configuration.Settings.TitleBarButtonOffset;
        WindowTracker.SizePercent = Configuration.Settings.TitleBarButton.SizePercent;

        if (Configuration.Settings.ShowTitleBarButton)
        {
            WindowTracker.Start();
            // Refresh after Start so the button appears on the current foreground window without
            // waiting for a focus change.
            WindowTracker.Refresh();
        }
        else
        {
            WindowTracker.Stop();
        }
    }

    private void ApplyLanguage()
    {
        // The override folder is set before Use so a user-supplied language file takes precedence
        // when one exists.
        Loc.Instance.OverrideDirectory = Paths.Languages;
        Loc.Instance.Use(Configuration.Settings.Language);

        Logger.Debug("LanguageSelected",
            ("Requested", Configuration.Settings.Language),
            ("Applied", Loc.Instance.Current.EnglishName));
    }

    private void OnHotkeyTriggered(object? sender, Core.Events.HotkeyTriggeredEventArgs e)
    {
        var command = e.Hotkey.Command;
        // Runs off the hotkey thread so a slow command cannot block message processing for later
        // hotkeys.
        _ = Task.Run(async () =>
        {
            try
            {
                await ExecuteAsync(command, CommandContext.FromHotkey()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error("CommandFailed", ex, ("Hotkey", e.Hotkey.Id));
            }
        });
    }

    private bool _started;
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try
        {
            // Consumers are disposed before the event service, hotkeys and message loop they
            // depend on, which go last.
            WindowLayout?.Dispose();
            ZoneSnap?.Dispose();
            TaskbarBadges?.Dispose();
            WindowTracker?.Dispose();
            RuleApplication?.Dispose();
            WindowEvents?.Dispose();

            if (Hotkeys is not null)
            {
                Hotkeys.HotkeyTriggered -= OnHotkeyTriggered;
                Hotkeys.Dispose();
            }

            (VirtualDesktops as IDisposable)?.Dispose();
            MessageLoop?.Dispose();

            Logger.Info("ApplicationStopped");
        }
        catch (Exception)
        {
            // Disposing is best-effort.
        }
        finally
        {
            // In finally so the log file is closed even if an earlier dispose throws.
            Logger.Dispose();
        }
    }
}
