/*
 * Backs the main window. Settings are bindable properties that read and write the host's shared
 * settings object, save the configuration and, for some, apply a subsystem again. Observable row
 * collections (desktops, hotkeys, rules, issues, capabilities, attention items, zone monitors) are
 * rebuilt from the host on demand. Commands become host calls. No dialog is opened here: the
 * window assigns delegates such as EditHotkeyRequested and ConfirmRequested, and each command that
 * needs one does nothing while it is unset. Host events for configuration, foreground window and
 * language changes are queued on the dispatcher, and each handler ends in RefreshEverything, the
 * common path that resyncs the whole view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using VirtualDeskManager.App.Localization;
using VirtualDeskManager.Core.Backup;
using VirtualDeskManager.Core.Commands;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Events;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;
using VirtualDeskManager.Windows.Taskbar;

namespace VirtualDeskManager.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// The single source of settings, configuration and subsystems. Settings properties below read
    /// through it on every get instead of caching a copy, so a reload shows once their change
    /// notifications are raised.
    /// </summary>
    private readonly AppHost _host;
    /// <summary>
    /// Host events can arrive off the UI thread. Each handler queues its work here with BeginInvoke
    /// before it touches bound collections or properties.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// The six Active* texts describe the foreground window. RefreshActiveWindow sets all of them
    /// together and writes "-" when no window information is available.
    /// </summary>
    private string _activeProcess = string.Empty;
    private string _activeTitle = string.Empty;
    private string _activeHandle = string.Empty;
    private string _activeDesktopId = string.Empty;
    private string _activeAlwaysOnTop = string.Empty;
    private string _activePinned = string.Empty;
    /// <summary>
    /// A copy of host.RuleApplication.Paused taken in the constructor. The RulesPaused setter
    /// writes it back to the host.
    /// </summary>
    private bool _rulesPaused;
    private UpdatesViewModel? _updates;
    private HotkeyRow? _selectedHotkey;
    private RuleRow? _selectedRule;
    /// <summary>
    /// Not nullable, but assigned only in BuildCloudFolders, which the constructor runs before
    /// anything can read HasCloudFolder.
    /// </summary>
    private CloudFolderOption _selectedCloudFolder;
    /// <summary>
    /// Null whenever the stored title-bar colour equals no preset's Hex.
    /// </summary>
    private ColourPreset? _selectedColourPreset;

    // Shown so each action confirms itself.
    private string _lastAction = string.Empty;

    /// <summary>
    /// The order below matters. Commands exist before any Raise can reach a binding, and the
    /// language, colour and cloud selections are set on their fields before the first
    /// RefreshEverything.
    /// </summary>
    public MainViewModel(AppHost host, Dispatcher dispatcher)
    {
        _host = host;
        _dispatcher = dispatcher;
        // The diary gets the dispatcher too, so it can marshal log entries the same way.
        Diary = new DiaryViewModel(host.Logger, dispatcher);

        // Commands given a second lambda stay disabled until a row is selected. The SelectedHotkey
        // and SelectedRule setters call RaiseCanExecuteChanged so the buttons re-query it.
        RefreshDesktopsCommand = new RelayCommand(RefreshDesktops);
        SaveDesktopNamesCommand = new RelayCommand(SaveDesktopNames);
        RefreshCommand = new RelayCommand(RefreshEverything);
        // Bound straight to the host. The ConfigurationChanged handler further down then rebuilds
        // the lists from what was reloaded.
        ReloadCommand = new RelayCommand(host.ReloadConfiguration);
        OpenConfigFolderCommand = new RelayCommand(() => OpenFolder(host.Paths.Root));
        OpenLogFolderCommand = new RelayCommand(() => OpenFolder(host.Paths.Logs));
        ToggleAlwaysOnTopCommand = new RelayCommand(ToggleAlwaysOnTop);
        AddHotkeyCommand = new RelayCommand(AddHotkey);
        EditHotkeyCommand = new RelayCommand(EditSelectedHotkey, () => SelectedHotkey is not null);
        DeleteHotkeyCommand = new RelayCommand(DeleteSelectedHotkey, () => SelectedHotkey is not null);
        AddRuleCommand = new RelayCommand(AddRule);
        EditRuleCommand = new RelayCommand(EditSelectedRule, () => SelectedRule is not null);
        DeleteRuleCommand = new RelayCommand(DeleteSelectedRule, () => SelectedRule is not null);
        BackupNowCommand = new RelayCommand(BackupNow);
        RestoreBackupCommand = new RelayCommand(RestoreBackup);
        ExportBackupCommand = new RelayCommand(ExportBackup);
        ImportBackupCommand = new RelayCommand(ImportBackup);
        OpenBackupFolderCommand = new RelayCommand(() => OpenFolder(host.Paths.Backups));
        RestoreLayoutNowCommand = new RelayCommand(RestoreLayoutNow);
        ForgetLayoutsCommand = new RelayCommand(ForgetLayouts);
        AddZoneHotkeysCommand = new RelayCommand(AddZoneHotkeys);

        // The saved code is matched without the setter, which would save and apply it again.
        Languages.Add(LanguageOption.Automatic());
        foreach (var language in Loc.Instance.AvailableLanguages)
            Languages.Add(LanguageOption.For(language));
        // The comparison ignores case. When the saved code equals no listed option, the Automatic
        // entry added first at index 0 is chosen.
        _selectedLanguage = Languages.FirstOrDefault(option =>
            string.Equals(option.Code, host.Settings.Language, StringComparison.OrdinalIgnoreCase)) ?? Languages[0];

        foreach (var preset in ColourPreset.All())
            ColourPresets.Add(preset);
        // Picks the preset whose colour equals the stored one, or none.
        MatchColourPreset();

        // Sets _selectedCloudFolder, which HasCloudFolder reads.
        BuildCloudFolders();
        // Written to the field, not through RulesPaused, so construction neither writes the value
        // back to the host nor raises RulesPausedChanged.
        _rulesPaused = host.RuleApplication.Paused;

        // Zone rows are built here and after each configuration change, and nowhere else in this
        // class.
        RefreshZoneMonitors();
        RefreshEverything();

        // Handlers are attached only after the initial state is built, so the first event they
        // handle finds every collection filled.
        Loc.Instance.LanguageChanged += OnLanguageChanged;
        host.WindowEvents.ForegroundWindowChanged += OnForegroundChanged;
        // Saved hotkeys and rules, imports and reloads all raise it, so the lists follow them;
        // a reload also replaces the settings the zone rows edit.
        host.ConfigurationChanged += (_, _) => _dispatcher.BeginInvoke(() =>
        {
            // The zone rows hold the per-monitor settings of the object being replaced, so they
            // are rebuilt before anything else.
            RefreshZoneMonitors();
            RefreshEverything();
            // Set on the field for the same reason as in the constructor: the setter would save
            // the code and switch the language again.
            _selectedLanguage = Languages.FirstOrDefault(option =>
                string.Equals(option.Code, host.Settings.Language, StringComparison.OrdinalIgnoreCase)) ?? Languages[0];
            // The cloud list and colour preset are matched again against the reloaded settings.
            BuildCloudFolders();
            MatchColourPreset();
            // Every setting shown is read from the reloaded settings again.
            Raise(string.Empty);
        });
    }

    /// <summary>
    /// A fixed localized text. RefreshEverything raises it, so a language change shows it in the
    /// new language.
    /// </summary>
    public string Status => Loc.Get("Dashboard.Running");
    public string BackendName => _host.VirtualDesktops.BackendName;
    public string ConfigurationDirectory => _host.Paths.Root;

    public IAppLogger Logger => _host.Logger;
    public string Version => AppVersion.Display;
    public ObservableCollection<CapabilityRow> Capabilities { get; } = new();

    public string ActiveProcess { get => _activeProcess; private set => Set(ref _activeProcess, value); }
    public string ActiveTitle { get => _activeTitle; private set => Set(ref _activeTitle, value); }
    public string ActiveHandle { get => _activeHandle; private set => Set(ref _activeHandle, value); }
    public string ActiveDesktopId { get => _activeDesktopId; private set => Set(ref _activeDesktopId, value); }
    public string ActiveAlwaysOnTop { get => _activeAlwaysOnTop; private set => Set(ref _activeAlwaysOnTop, value); }
    public string ActivePinned { get => _activePinned; private set => Set(ref _activePinned, value); }
    public string LastAction { get => _lastAction; private set => Set(ref _lastAction, value); }

    // --- Home ----------------------------------------------------------------------------

    public UpdatesViewModel? Updates
    {
        get => _updates;
        set => Set(ref _updates, value);
    }

    /// <summary>
    /// Chooses between two texts by whether the backend can list desktops at all.
    /// </summary>
    public string EngineSummary => Loc.Get(_host.VirtualDesktops.Capabilities.CanEnumerateDesktops
        ? "Home.EngineFull" : "Home.EngineBasic");

    public string CurrentDesktopText
    {
        get
        {
            // Example: the current desktop is number 2 and named Work, giving "2 · Work". Unnamed,
            // it gives "2". With no current row, for instance when enumeration is unsupported and
            // Desktops is empty, it gives "-".
            var current = Desktops.FirstOrDefault(d => d.IsCurrent);
            if (current is null)
                return "-";

            return string.IsNullOrWhiteSpace(current.Name)
                ? current.Number.ToString(System.Globalization.CultureInfo.CurrentCulture)
                : $"{current.Number} · {current.Name}";
        }
    }

    /// <summary>
    /// Counts rows in Desktops, so it shows 0 when the backend cannot enumerate desktops.
    /// </summary>
    public string DesktopCountText => Loc.Format("Home.DesktopCount", Desktops.Count);

    /// <summary>
    /// Counts only enabled rows. While rules are paused the paused text wins, whatever the count.
    /// </summary>
    public string AutomationsSummary => RulesPaused
        ? Loc.Get("Home.AutomationsPaused")
        : Loc.Format("Home.AutomationsActive", Rules.Count(r => r.Enabled));

    public ObservableCollection<AttentionRow> Attention { get; } = new();

    /// <summary>
    /// Read after RefreshAttention rebuilds the list, which raises it.
    /// </summary>
    public bool AllInOrder => Attention.Count == 0;

    /// <summary>
    /// Rebuilt on demand rather than wired to collection changes.
    /// </summary>
    private void RefreshAttention()
    {
        // Reads Hotkeys and Issues, so it has to run after RefreshHotkeys and RefreshIssues.
        // RefreshEverything keeps that order.
        Attention.Clear();

        foreach (var hotkey in Hotkeys.Where(h => h.IsConflict))
            Attention.Add(new AttentionRow(
                Loc.Format("Attention.HotkeyConflict", hotkey.Shortcut, hotkey.Action),
                "hotkeys"));

        // Configuration issues are sent to the General tab.
        foreach (var issue in Issues)
            Attention.Add(new AttentionRow(
                Loc.Format("Attention.ConfigIssue", issue.File, issue.Message),
                "general"));

        // Attention raises its own collection events, but this computed flag does not, so it is
        // raised by hand.
        Raise(nameof(AllInOrder));
    }

    /// <summary>
    /// The Home texts depend on counts that change when the collections are rebuilt.
    /// </summary>
    private void RaiseHome()
    {
        // Raised as a group because each text is computed on read from Desktops, Rules or the
        // backend capabilities.
        Raise(nameof(EngineSummary));
        Raise(nameof(CurrentDesktopText));
        Raise(nameof(DesktopCountText));
        Raise(nameof(AutomationsSummary));
    }

    public ObservableCollection<DesktopRow> Desktops { get; } = new();
    public ObservableCollection<HotkeyRow> Hotkeys { get; } = new();
    public ObservableCollection<RuleRow> Rules { get; } = new();
    public ObservableCollection<ConfigurationIssue> Issues { get; } = new();

    public ObservableCollection<LanguageOption> Languages { get; } = new();

    /// <summary>
    /// Backing field for the language picker. The constructor and the reload handler set it
    /// directly, without saving.
    /// </summary>
    private LanguageOption? _selectedLanguage;
    public LanguageOption? SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Set returns false when the option is unchanged, so picking the current option again
            // saves nothing. A null pushed by the combobox is ignored.
            if (value is null || !Set(ref _selectedLanguage, value))
                return;

            // The code is stored and saved before the language switches, so the settings on disk
            // already name the language in use.
            _host.Settings.Language = value.Code;
            _host.Configuration.SaveSettings();
            Loc.Instance.Use(value.Code);
        }
    }

    /// <summary>
    /// Unlike SetSetting, this also registers or removes the app from startup.
    /// </summary>
    public bool StartWithWindows
    {
        get => _host.Settings.StartWithWindows;
        set
        {
            if (_host.Settings.StartWithWindows == value)
                return;

            _host.Settings.StartWithWindows = value;
            _host.Configuration.SaveSettings();

            // The task is discarded, so the setter returns before registration finishes. The
            // toggle shows the saved setting, not the outcome of the registration.
            if (value)
                _ = _host.Startup.EnableAsync();
            else
                _ = _host.Startup.DisableAsync();

            Raise(nameof(StartWithWindows));
        }
    }

    public bool StartMinimized
    {
        get => _host.Settings.StartMinimized;
        // SetSetting compares, assigns, saves and raises. Its caller-member-name argument raises
        // StartMinimized here.
        set => SetSetting(v => _host.Settings.StartMinimized = v, _host.Settings.StartMinimized, value);
    }

    public bool FollowMovedWindow
    {
        get => _host.Settings.FollowMovedWindow;
        set => SetSetting(v => _host.Settings.FollowMovedWindow = v, _host.Settings.FollowMovedWindow, value);
    }

    public bool ApplyRulesOnStartup
    {
        get => _host.Settings.ApplyRulesOnStartup;
        set => SetSetting(v => _host.Settings.ApplyRulesOnStartup = v, _host.Settings.ApplyRulesOnStartup, value);
    }

    public bool AskToFollowRuleMoves
    {
        get => _host.Settings.AskToFollowRuleMoves;
        set => SetSetting(v => _host.Settings.AskToFollowRuleMoves = v, _host.Settings.AskToFollowRuleMoves, value);
    }

    // Its own setter rather than SetSetting: toggling this needs the button settings applied,
    // not merely saved.
    public bool ShowTitleBarButton
    {
        get => _host.Settings.ShowTitleBarButton;
        set
        {
            if (_host.Settings.ShowTitleBarButton == value)
                return;

            _host.Settings.ShowTitleBarButton = value;
            _host.Configuration.SaveSettings();
            _host.ApplyTitleBarButtonSettings();

            Raise(nameof(ShowTitleBarButton));
        }
    }

    /// <summary>
    /// While logging is off, the stored Level is kept and the logger is set to None. Turning
    /// logging back on restores that level.
    /// </summary>
    public bool LoggingEnabled
    {
        get => _host.Settings.Logging.Enabled;
        set
        {
            if (_host.Settings.Logging.Enabled == value)
                return;

            _host.Settings.Logging.Enabled = value;
            // Example: with the stored level at Warning, turning logging on sets MinimumLevel to
            // Warning, and turning it off sets None.
            _host.Logger.MinimumLevel = value ? _host.Settings.Logging.Level : LogLevel.None;
            _host.Configuration.SaveSettings();

            Raise(nameof(LoggingEnabled));
        }
    }

    /// <summary>
    /// The order the log-level picker lists them in.
    /// </summary>
    public IReadOnlyList<LogLevel> LogLevels { get; } = new[]
    {
        LogLevel.Information, LogLevel.Warning, LogLevel.Error, LogLevel.Debug,
    };

    /// <summary>
    /// Custom is the option that shows the command box, through ConsoleShellIsCustom.
    /// </summary>
    public IReadOnlyList<ConsoleShell> ConsoleShells { get; } = new[]
    {
        ConsoleShell.PowerShellCore, ConsoleShell.PowerShell,
        ConsoleShell.Cmd, ConsoleShell.Custom,
    };

    public bool DropDownConsoleEnabled
    {
        get => _host.Settings.DropDownConsole.Enabled;
        set => SetSetting(v => _host.Settings.DropDownConsole.Enabled = v, _host.Settings.DropDownConsole.Enabled, value);
    }

    public bool DropDownConsoleHideWhenFocusLost
    {
        get => _host.Settings.DropDownConsole.HideWhenFocusLost;
        set => SetSetting(v => _host.Settings.DropDownConsole.HideWhenFocusLost = v, _host.Settings.DropDownConsole.HideWhenFocusLost, value);
    }

    public bool DropDownConsoleFollowMouse
    {
        get => _host.Settings.DropDownConsole.FollowMouse;
        set => SetSetting(v => _host.Settings.DropDownConsole.FollowMouse = v, _host.Settings.DropDownConsole.FollowMouse, value);
    }

    /// <summary>
    /// Saved without SetSetting because ConsoleShellIsCustom depends on this value and must be
    /// raised with it.
    /// </summary>
    public ConsoleShell SelectedConsoleShell
    {
        get => _host.Settings.DropDownConsole.Shell;
        set
        {
            if (_host.Settings.DropDownConsole.Shell == value)
                return;

            _host.Settings.DropDownConsole.Shell = value;
            _host.Configuration.SaveSettings();
            Raise(nameof(SelectedConsoleShell));
            Raise(nameof(ConsoleShellIsCustom));
        }
    }

    /// <summary>
    /// Computed on read. SelectedConsoleShell and RefreshEverything raise it.
    /// </summary>
    public bool ConsoleShellIsCustom => _host.Settings.DropDownConsole.Shell == ConsoleShell.Custom;

    public string ConsoleCustomCommand
    {
        get => _host.Settings.DropDownConsole.CustomCommand;
        set
        {
            // Null becomes empty and spaces are trimmed, so " pwsh " over a stored "pwsh" counts
            // as no change and nothing is saved.
            var command = value?.Trim() ?? string.Empty;
            if (_host.Settings.DropDownConsole.CustomCommand == command)
                return;

            _host.Settings.DropDownConsole.CustomCommand = command;
            _host.Configuration.SaveSettings();
            Raise(nameof(ConsoleCustomCommand));
        }
    }

    /// <summary>
    /// Goes through SetConsoleSetting, which normalises before raising, so the field shows the
    /// value Normalise left rather than the one typed.
    /// </summary>
    public int ConsoleWidthPercent
    {
        get => _host.Settings.DropDownConsole.WidthPercent;
        set => SetConsoleSetting(v => _host.Settings.DropDownConsole.WidthPercent = v, _host.Settings.DropDownConsole.WidthPercent, value);
    }

    public int ConsoleHeightPercent
    {
        get => _host.Settings.DropDownConsole.HeightPercent;
        set => SetConsoleSetting(v => _host.Settings.DropDownConsole.HeightPercent = v, _host.Settings.DropDownConsole.HeightPercent, value);
    }

    public int ConsoleOpacityPercent
    {
        get => _host.Settings.DropDownConsole.OpacityPercent;
        set => SetConsoleSetting(v => _host.Settings.DropDownConsole.OpacityPercent = v, _host.Settings.DropDownConsole.OpacityPercent, value);
    }

    public int ConsoleAnimationMilliseconds
    {
        get => _host.Settings.DropDownConsole.AnimationMilliseconds;
        set => SetConsoleSetting(v => _host.Settings.DropDownConsole.AnimationMilliseconds = v, _host.Settings.DropDownConsole.AnimationMilliseconds, value);
    }

    /// <summary>
    /// The logger picks up a new level only while logging is on. Otherwise it stays at None, and
    /// the level is used when logging is turned back on.
    /// </summary>
    public LogLevel SelectedLogLevel
    {
        get => _host.Settings.Logging.Level;
        set
        {
            if (_host.Settings.Logging.Level == value)
                return;

            _host.Settings.Logging.Level = value;
            if (_host.Settings.Logging.Enabled)
                _host.Logger.MinimumLevel = value;

            _host.Configuration.SaveSettings();
            Raise(nameof(SelectedLogLevel));
        }
    }

    /// <summary>
    /// Pausing is handed to the host at once. The event lets listeners outside this view, such as a
    /// tray, follow it.
    /// </summary>
    public bool RulesPaused
    {
        get => _rulesPaused;
        set
        {
            if (!Set(ref _rulesPaused, value))
                return;

            _host.RuleApplication.Paused = value;
            RulesPausedChanged?.Invoke(this, value);
            // The Home summary switches between its paused and active texts.
            Raise(nameof(AutomationsSummary));
        }
    }

    /// <summary>
    /// Carries the new paused value.
    /// </summary>
    public event EventHandler<bool>? RulesPausedChanged;
    /// <summary>
    /// Raised after ShowDesktopInTray is saved, so listeners read the new setting.
    /// </summary>
    public event EventHandler? DesktopIndicatorChanged;

    public bool ShowDesktopInTray
    {
        get => _host.Settings.ShowDesktopInTray;
        set
        {
            if (_host.Settings.ShowDesktopInTray == value)
                return;

            _host.Settings.ShowDesktopInTray = value;
            _host.Configuration.SaveSettings();
            Raise(nameof(ShowDesktopInTray));
            // Raised after the save, so a handler reading the settings sees the new value.
            DesktopIndicatorChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // --- Desktops ------------------------------------------------------------------------

    public RelayCommand RefreshDesktopsCommand { get; }
    public RelayCommand SaveDesktopNamesCommand { get; }
    public DiaryViewModel Diary { get; }

    // --- Diagnostics ---------------------------------------------------------------------

    public RelayCommand RefreshCommand { get; }
    public RelayCommand ReloadCommand { get; }
    public RelayCommand OpenConfigFolderCommand { get; }
    public RelayCommand OpenLogFolderCommand { get; }

    // --- Actions tab ---------------------------------------------------------------------

    public RelayCommand ToggleAlwaysOnTopCommand { get; }

    // --- Hotkeys -------------------------------------------------------------------------

    public RelayCommand AddHotkeyCommand { get; }
    public RelayCommand EditHotkeyCommand { get; }
    public RelayCommand DeleteHotkeyCommand { get; }

    // --- Backup, layouts and zones -------------------------------------------------------

    public RelayCommand BackupNowCommand { get; }
    public RelayCommand RestoreBackupCommand { get; }
    public RelayCommand ExportBackupCommand { get; }
    public RelayCommand ImportBackupCommand { get; }
    public RelayCommand OpenBackupFolderCommand { get; }
    public RelayCommand RestoreLayoutNowCommand { get; }
    public RelayCommand ForgetLayoutsCommand { get; }
    public RelayCommand AddZoneHotkeysCommand { get; }

    /// <summary>
    /// Changing the selection re-queries Edit and Delete, which are enabled only while a row is
    /// selected.
    /// </summary>
    public HotkeyRow? SelectedHotkey
    {
        get => _selectedHotkey;
        set
        {
            if (Set(ref _selectedHotkey, value))
            {
                EditHotkeyCommand.RaiseCanExecuteChanged();
                DeleteHotkeyCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The window owns the dialog, so it supplies the editor. Returning null cancels.
    /// </summary>
    public Func<HotkeyEditorViewModel, HotkeyDefinition?>? EditHotkeyRequested { get; set; }

    /// <summary>The rules editor, supplied by the window the same way the hotkey one is.</summary>
    public Func<RuleEditorViewModel, WindowRule?>? EditRuleRequested { get; set; }
    /// <summary>
    /// Returns true to go ahead. Both delete commands do nothing while it is unset.
    /// </summary>
    public Func<string, bool>? ConfirmRequested { get; set; }

    /// <summary>
    /// Null marks a new binding.
    /// </summary>
    private void AddHotkey() => EditHotkey(null);

    private void EditSelectedHotkey() => EditHotkey(SelectedHotkey?.Definition);

    /// <summary>
    /// Builds the editor from a copy of every binding, hands it to the window's dialog, and
    /// replaces or appends the result in that copy. The whole list then goes to ApplyHotkeys.
    /// </summary>
    private void EditHotkey(HotkeyDefinition? existing)
    {
        if (EditHotkeyRequested is null)
            return;

        // Every binding, so the dialog can tell a clash apart from the one holding the
        // combination already: re-saving unchanged must not read as a conflict.
        var others = _host.Configuration.Hotkeys.ToList();
        var editor = new HotkeyEditorViewModel(existing, others);

        var saved = EditHotkeyRequested(editor);
        if (saved is null)
            return;

        // Bindings that held the combination are disabled rather than deleted, so two
        // bindings do not claim it at once.
        var displacedShortcuts = new List<string>();
        // Each binding the editor reports as displaced is switched off and described, one text per
        // binding, for LastAction.
        foreach (var loser in editor.Displaced)
        {
            loser.Enabled = false;
            displacedShortcuts.Add(Loc.Format("Hotkeys.Displaced",
                loser.Id, UiText.Command(loser.Command)));
        }

        // existing comes from a row that RefreshHotkeys built from the configuration's
        // definitions, so it is found and replaced in place. When it is not found, the saved
        // binding is appended instead of lost.
        var index = existing is null ? -1 : others.IndexOf(existing);
        if (index >= 0)
        {
            others[index] = saved;
        }
        else
        {
            others.Add(saved);
        }

        // The whole list is applied at once. The resulting configuration change rebuilds the rows.
        _host.ApplyHotkeys(others);

        // Reads as "<shortcut>  ->  <command>", followed by one note per displaced binding, each
        // set off by three spaces.
        LastAction = saved.DisplayText + "  ->  " + UiText.Command(saved.Command)
            + (displacedShortcuts.Count == 0 ? "" : "   " + string.Join("   ", displacedShortcuts));
    }

    private void DeleteSelectedHotkey()
    {
        var selected = SelectedHotkey;
        if (selected is null || ConfirmRequested is null)
            return;

        if (!ConfirmRequested(Loc.Format("Common.ConfirmDelete", selected.Shortcut)))
            return;

        // Matched by reference, so only the selected definition is removed, even if another
        // compares equal to it.
        var remaining = _host.Configuration.Hotkeys.Where(h => !ReferenceEquals(h, selected.Definition)).ToList();
        _host.ApplyHotkeys(remaining);
    }

    // --- Rules ---------------------------------------------------------------------------

    public RelayCommand AddRuleCommand { get; }
    public RelayCommand EditRuleCommand { get; }
    public RelayCommand DeleteRuleCommand { get; }

    public RuleRow? SelectedRule
    {
        get => _selectedRule;
        set
        {
            if (Set(ref _selectedRule, value))
            {
                EditRuleCommand.RaiseCanExecuteChanged();
                DeleteRuleCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The desktop names and numbers the rule editor offers.
    /// </summary>
    private List<string> DesktopNames()
    {
        var names = new List<string>();
        foreach (var desktop in _host.VirtualDesktops.GetDesktops())
        {
            if (desktop.HasName)
                names.Add(desktop.Name);

            // Always the number: a desktop can keep its number after its name is cleared, so
            // a name can never stand in for it. Invariant, because this is stored in a file a
            // user can hand-edit and which is read back much later.
            names.Add(desktop.Number.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return names;
    }

    /// <summary>
    /// One choice per monitor, labelled with its number and pixel size and marked primary or not.
    /// The number is the value a rule stores.
    /// </summary>
    private List<MonitorChoice> MonitorChoices()
    {
        var choices = new List<MonitorChoice>();
        foreach (var monitor in _host.WindowManager.GetMonitors())
        {
            choices.Add(new MonitorChoice(
                monitor.Number,
                Loc.Format(monitor.IsPrimary ? "RuleEditor.MonitorPrimary" : "RuleEditor.MonitorOther",
                    monitor.Number, monitor.Bounds.Width, monitor.Bounds.Height)));
        }
        return choices;
    }

    private void AddRule() => EditRule(null);

    private void EditSelectedRule() => EditRule(SelectedRule?.Rule);

    /// <summary>
    /// Follows the same pattern as EditHotkey: copy the configured rules, replace or append the
    /// edited one, and apply the whole list.
    /// </summary>
    private void EditRule(WindowRule? existing)
    {
        if (EditRuleRequested is null)
            return;

        // The editor is given the running applications, the desktop names and numbers, and the
        // monitors, all collected fresh on every open.
        var editor = new RuleEditorViewModel(existing,
            RunningApplications.Collect(_host.WindowManager, (uint)Environment.ProcessId),
            DesktopNames(),
            MonitorChoices());
        var saved = EditRuleRequested(editor);
        if (saved is null)
            return;

        var rules = _host.Configuration.Rules.ToList();
        // existing is the Rule of a row built from the configuration, so it is found and replaced.
        // Otherwise the saved rule is appended.
        var index = existing is null ? -1 : rules.IndexOf(existing);
        if (index >= 0)
            rules[index] = saved;
        else
            rules.Add(saved);

        _host.ApplyRules(rules);
        // The rule's name confirms the save.
        LastAction = saved.Name;
    }

    private void DeleteSelectedRule()
    {
        var selected = SelectedRule;
        if (selected is null || ConfirmRequested is null)
            return;

        if (!ConfirmRequested(Loc.Format("Common.ConfirmDelete", selected.Name)))
            return;

        // Removed by reference, as for hotkeys.
        var remaining = _host.Configuration.Rules.Where(r => !ReferenceEquals(r, selected.Rule)).ToList();
        _host.ApplyRules(remaining);
    }

    /// <summary>
    /// Collections come first. RefreshAttention then reads Hotkeys and Issues, and RaiseHome reads
    /// Desktops and Rules, so moving either earlier would show stale counts.
    /// </summary>
    public void RefreshEverything()
    {
        RefreshCapabilities();
        RefreshHotkeys();
        RefreshRules();
        RefreshIssues();
        RefreshDesktops();
        RefreshActiveWindow();
        RefreshAttention();
        RaiseHome();

        // Every settings property is re-raised because each getter reads _host.Settings, which a
        // reload or language change may leave showing stale text.
        Raise(nameof(Status));
        Raise(nameof(BackendName));
        Raise(nameof(StartWithWindows));
        Raise(nameof(StartMinimized));
        Raise(nameof(FollowMovedWindow));
        Raise(nameof(ApplyRulesOnStartup));
        Raise(nameof(AskToFollowRuleMoves));
        Raise(nameof(ShowTitleBarButton));
        Raise(nameof(ShowDesktopInTray));
        Raise(nameof(LoggingEnabled));
        Raise(nameof(SelectedLogLevel));
        Raise(nameof(DropDownConsoleEnabled));
        Raise(nameof(DropDownConsoleHideWhenFocusLost));
        Raise(nameof(SelectedConsoleShell));
        Raise(nameof(ConsoleShellIsCustom));
        Raise(nameof(ConsoleCustomCommand));
        Raise(nameof(ConsoleWidthPercent));
        Raise(nameof(ConsoleHeightPercent));
        Raise(nameof(ConsoleOpacityPercent));
        Raise(nameof(ConsoleAnimationMilliseconds));
        Raise(nameof(DropDownConsoleFollowMouse));
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Queued on the dispatcher because the event may come from another thread and this
        // rebuilds bound collections.
        _dispatcher.BeginInvoke(() =>
        {
            // Each language option re-reads its display name in the new language.
            foreach (var option in Languages)
                option.RefreshDisplay();

            RefreshEverything();

            // The last message was composed in the old language, so it is cleared instead of left
            // untranslated.
            LastAction = string.Empty;
        });
    }

    private void RefreshCapabilities()
    {
        Capabilities.Clear();
        // Describe yields (name, supported) pairs, one row per capability.
        foreach (var (name, supported) in _host.VirtualDesktops.Capabilities.Describe())
            Capabilities.Add(new CapabilityRow(name, supported));
    }

    private void RefreshHotkeys()
    {
        Hotkeys.Clear();
        var registrations = _host.Hotkeys.Registrations;

        // Each configured hotkey is paired with its registration by Id, ignoring case, or with
        // null when none exists. OrderBy is stable, so rows in the same group keep their
        // configured order.
        foreach (var row in _host.Configuration.Hotkeys
            .Select(definition => new HotkeyRow(
                definition,
                registrations.FirstOrDefault(r => string.Equals(r.Definition.Id, definition.Id, StringComparison.OrdinalIgnoreCase))))
            .OrderBy(r => r.GroupOrder))
        {
            Hotkeys.Add(row);
        }
    }

    private void RefreshRules()
    {
        Rules.Clear();
        // Each row gets OnRuleEnabledChanged, so flipping its switch saves at once.
        foreach (var rule in _host.Configuration.Rules)
            Rules.Add(new RuleRow(rule, OnRuleEnabledChanged));
    }

    private void RefreshIssues()
    {
        Issues.Clear();
        foreach (var issue in _host.Configuration.Issues)
            Issues.Add(issue);
    }

    /// <summary>
    /// Public, so callers outside this class can rebuild the list when desktops change.
    /// </summary>
    public void RefreshDesktops()
    {
        Desktops.Clear();
        // When the backend cannot enumerate desktops, the list stays empty.
        if (!_host.VirtualDesktops.Capabilities.CanEnumerateDesktops)
            return;

        // A null current desktop leaves every row with IsCurrent false.
        var currentId = _host.VirtualDesktops.GetCurrentDesktop()?.Id;
        foreach (var desktop in _host.VirtualDesktops.GetDesktops())
        {
            Desktops.Add(new DesktopRow(desktop.Id, desktop.Number, desktop.Name)
            {
                IsCurrent = currentId is { } id && desktop.Id == id,
            });
        }

        // The indicator is computed from Desktops, and nothing else recounts it when one is
        // added, so without this it says "2 desktops" after the third has been made.
        Raise(nameof(CurrentDesktopText));
        Raise(nameof(DesktopCountText));
    }

    /// <summary>
    /// Renames each desktop whose name was edited, then remembers the desktop layout.
    /// </summary>
    private void SaveDesktopNames()
    {
        // Counts successful renames for the closing message.
        var renamed = 0;

        foreach (var row in Desktops)
        {
            var name = (row.Name ?? string.Empty).Trim();
            // Compared after trimming and with case, so "work" over "Work" is a rename but "Work "
            // is not.
            if (string.Equals(name, row.OriginalName, StringComparison.Ordinal))
                continue;

            // Stops at the first failure. Renames already made stay, and the rows are neither
            // rebuilt nor the layout remembered.
            var result = _host.VirtualDesktops.SetDesktopName(row.Id, name);
            if (!result.IsSuccess)
            {
                LastAction = result.Error ?? Loc.Get("Common.Failed");
                return;
            }

            renamed++;
        }

        // The rows are rebuilt from the backend, so each row's original name now holds what was
        // just saved.
        RefreshDesktops();
        _host.DesktopLayout.Remember();
        // Example: editing two of four rows gives a message with 2, and saving with no edits gives
        // 0.
        LastAction = Loc.Format("Desktops.Renamed", renamed);
    }

    public void RefreshActiveWindow()
    {
        // The info lookup may return null for this handle. Every field then falls back to "-".
        var handle = _host.WindowManager.GetForegroundWindow();
        var info = _host.WindowManager.GetWindowInfo(handle);

        if (info is null)
        {
            ActiveProcess = "-";
            ActiveTitle = "-";
            ActiveHandle = "-";
            ActiveDesktopId = "-";
            ActiveAlwaysOnTop = "-";
            ActivePinned = Loc.Get("Common.Unsupported");
            return;
        }

        // An empty process name shows as Unknown instead of a blank.
        ActiveProcess = info.ProcessName.Length > 0 ? info.ProcessName : Loc.Get("Common.Unknown");
        ActiveTitle = info.Title;
        ActiveHandle = info.HandleText;
        ActiveAlwaysOnTop = UiText.YesNo(info.IsTopMost);
        // The desktop id is shown only when the backend can read it. A null id reads Unknown, and
        // a missing capability reads Unsupported.
        ActiveDesktopId = _host.VirtualDesktops.Capabilities.CanGetWindowDesktop
            ? _host.VirtualDesktops.GetWindowDesktopId(handle)?.ToString() ?? Loc.Get("Common.Unknown")
            : Loc.Get("Common.Unsupported");

        ActivePinned = _host.VirtualDesktops.Capabilities.CanPinWindow
            ? UiText.YesNo(_host.VirtualDesktops.IsWindowPinned(handle) is true)
            : Loc.Get("Common.Unsupported");
    }

    private void OnForegroundChanged(object? sender, WindowDetectedEventArgs e)
    {
        // Queued, because the window-event source may raise this off the UI thread.
        _dispatcher.BeginInvoke(RefreshActiveWindow);
    }

    /// <summary>
    /// Saves the rules in row order, hands the engine the saved list, and confirms with the row's
    /// name.
    /// </summary>
    private void OnRuleEnabledChanged(RuleRow row)
    {
        _host.Configuration.SaveRules(Rules.Select(r => r.Rule));
        _host.RuleEngine.SetRules(_host.Configuration.Rules);
        LastAction = Loc.Format(row.Enabled ? "Rules.ToastEnabled" : "Rules.ToastDisabled", row.Name);

        Raise(nameof(AutomationsSummary));
    }

    /// <summary>
    /// async void because a RelayCommand action cannot be awaited. After the await, WPF resumes on
    /// the UI thread, so LastAction and the refresh run there.
    /// </summary>
    private async void ToggleAlwaysOnTop()
    {
        var result = await _host.ExecuteAsync(CommandType.ToggleAlwaysOnTop, CommandSource.UserInterface);
        LastAction = UiText.Describe(result);
        // Re-read so the window's topmost state shows the toggle's effect.
        RefreshActiveWindow();
    }

    /// <summary>
    /// A console percentage belongs to the configuration, not to the console: it is remade
    /// every time the window is opened, so writing straight to the view would lose the value.
    /// Saved (and normalised the way Load would) only on a real change.
    /// </summary>
    private void SetConsoleSetting(Action<int> assign, int current, int value, [CallerMemberName] string? propertyName = null)
    {
        // An unchanged value saves nothing and raises nothing.
        if (current == value)
            return;

        assign(value);
        // Normalise runs on the whole console section before saving.
        _host.Settings.DropDownConsole.Normalise();
        _host.Configuration.SaveSettings();
        Raise(propertyName);
    }

    /// <summary>
    /// A toggle of a boolean setting: write it (unless unchanged), persist, and notify. The
    /// caption names the setting itself, so the setter does too rather than leaving a
    /// hand-written literal that a rename would strand.
    /// </summary>
    private void SetSetting(Action<bool> assign, bool current, bool value, [CallerMemberName] string? propertyName = null)
    {
        // No save and no notification on an unchanged value.
        if (current == value)
            return;

        assign(value);
        _host.Configuration.SaveSettings();
        Raise(propertyName);
    }

    // --- Backup and restore --------------------------------------------------------------

    /// <remarks>
    /// A delegate rather than a direct call, like <see cref="EditHotkeyRequested"/>: putting
    /// the dialog up is the window's job.
    /// </remarks>
    public Func<BackupViewModel, BackupOutcome?>? RestoreBackupRequested { get; set; }

    /// <summary>
    /// The file a new copy should be written to, or null when cancelled. Given a suggested
    /// name; exporting is deliberately not tied to one folder.
    /// </summary>
    public Func<string, string?>? ChooseExportFileRequested { get; set; }

    /// <summary>The copy to restore from, or null.</summary>
    public Func<string?>? ChooseImportFileRequested { get; set; }

    /// <summary>
    /// Entry 0 is always the None option, added first by BuildCloudFolders.
    /// </summary>
    public ObservableCollection<CloudFolderOption> CloudFolders { get; } = [];

    /// <summary>
    /// More than one, because the None option is always present.
    /// </summary>
    public bool HasCloudFolders => CloudFolders.Count > 1;

    public bool BackupAutomaticHistory
    {
        get => _host.Settings.Backup.AutomaticHistory;
        set => SetSetting(v => _host.Settings.Backup.AutomaticHistory = v,
            _host.Settings.Backup.AutomaticHistory, value);
    }

    /// <summary>Where the automatic copy is sent. Choosing no folder turns cloud copies
    /// off, because they would otherwise have nowhere to go.</summary>
    public CloudFolderOption SelectedCloudFolder
    {
        get => _selectedCloudFolder;
        set
        {
            // Null is ignored and reselecting the same option does nothing.
            if (value is null || !Set(ref _selectedCloudFolder, value))
                return;

            // The option's Root is stored for None as well.
            _host.Settings.Backup.CloudFolder = value.Root;

            if (value.Folder is null)
            {
                // None turns cloud copies off in the same save. BackupCopyToCloud is raised below
                // so the switch follows.
                _host.Settings.Backup.CopyToCloud = false;
            }

            _host.Configuration.SaveSettings();
            Raise(nameof(HasCloudFolder));
            Raise(nameof(BackupCopyToCloud));
        }
    }

    /// <summary>
    /// False while None is selected.
    /// </summary>
    public bool HasCloudFolder => _selectedCloudFolder.Folder is not null;

    public bool BackupCopyToCloud
    {
        get => _host.Settings.Backup.CopyToCloud;
        set => SetSetting(v => _host.Settings.Backup.CopyToCloud = v,
            _host.Settings.Backup.CopyToCloud, value);
    }

    /// <summary>
    /// Detected once when the page is built rather than on every visit: an installation
    /// appearing while the app runs is not worth a stat of every sync root per navigation,
    /// and choosing "None" is a statement a refresh would silently undo.
    /// </summary>
    private void BuildCloudFolders()
    {
        // Rebuilt only by the constructor and the reload handler.
        CloudFolders.Clear();
        CloudFolders.Add(CloudFolderOption.None());
        foreach (var folder in _host.Backup.CloudFolders)
            CloudFolders.Add(CloudFolderOption.For(folder));

        var configured = _host.Settings.Backup.CloudFolder;
        // Only options with a folder can match, ignoring case. A configured root that is no longer
        // detected falls back to None, set on the field without changing the stored setting.
        _selectedCloudFolder = CloudFolders.FirstOrDefault(option =>
            option.Folder is not null
            && string.Equals(option.Root, configured, StringComparison.OrdinalIgnoreCase))
            ?? CloudFolders[0];

        Raise(nameof(HasCloudFolders));
        Raise(nameof(SelectedCloudFolder));
        Raise(nameof(HasCloudFolder));
    }

    private void BackupNow()
    {
        // The outcome's message is shown whatever its result.
        var outcome = _host.Backup.BackupNow();
        LastAction = outcome.Message;
    }

    private void RestoreBackup()
    {
        if (RestoreBackupRequested is null)
            return;

        // The window's dialog does the restore and returns its outcome, or null when cancelled.
        var outcome = RestoreBackupRequested(new BackupViewModel(_host.Backup));
        if (outcome is null)
            return;

        LastAction = outcome.Message;

        // Reloading is what applies what was just written back: the running engine otherwise
        // still holds the rules and hotkeys it loaded at start-up, and they would be put back
        // over the copy on the next save.
        if (outcome.Ok)
            _host.ReloadConfiguration();
    }

    private void ExportBackup()
    {
        if (ChooseExportFileRequested is null)
            return;

        // Dated, so exported copies sort by day.
        var suggested = "VirtualDeskManager-"
            + System.DateTime.Now.ToString("yyyy-MM-dd") + ".vdesk";

        var path = ChooseExportFileRequested(suggested);
        // A blank or null path means the dialog was cancelled.
        if (!string.IsNullOrWhiteSpace(path))
            LastAction = _host.Backup.ExportTo(path).Message;
    }

    private void ImportBackup()
    {
        if (ChooseImportFileRequested is null)
            return;

        var path = ChooseImportFileRequested();
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Restored straight from the chosen file. A success reloads, for the same reason as
        // RestoreBackup.
        var outcome = _host.Backup.RestoreFrom(path);
        LastAction = outcome.Message;
        if (outcome.Ok)
            _host.ReloadConfiguration();
    }

    // --- Title-bar button and taskbar badges ---------------------------------------------

    public ObservableCollection<ColourPreset> ColourPresets { get; } = new();

    /// <summary>
    /// A colour can also be typed in. When it matches no preset this stays null and the
    /// combobox shows no selection.
    /// </summary>
    public ColourPreset? SelectedColourPreset
    {
        get => _selectedColourPreset;
        set
        {
            // Null is ignored, so clearing the combobox leaves the typed colour alone.
            if (!Set(ref _selectedColourPreset, value) || value is null)
                return;

            // Goes through the colour property, so the preset's Hex is parsed, saved and applied
            // like a typed value. MatchColourPreset then finds this same preset and raises nothing
            // more.
            TitleBarButtonColour = value.Hex;
        }
    }

    public bool TaskbarBadgesEnabled
    {
        get => _host.Settings.TaskbarBadges.Enabled;
        set
        {
            // Apply runs even when SetSetting found no change.
            SetSetting(v => _host.Settings.TaskbarBadges.Enabled = v,
                _host.Settings.TaskbarBadges.Enabled, value);

            // Applied at once, so the badges appear or disappear with the switch.
            _host.TaskbarBadges.Apply();
        }
    }

    public bool TaskbarBadgesHideWhenCurrent
    {
        get => _host.Settings.TaskbarBadges.HideWhenCurrent;
        set => SetSetting(v => _host.Settings.TaskbarBadges.HideWhenCurrent = v,
            _host.Settings.TaskbarBadges.HideWhenCurrent, value);
    }

    public int TaskbarBadgesSizePercent
    {
        get => _host.Settings.TaskbarBadges.SizePercent;
        set => SetBadgeSetting(v => _host.Settings.TaskbarBadges.SizePercent = v,
            _host.Settings.TaskbarBadges.SizePercent, value);
    }

    public int TaskbarBadgesOpacityPercent
    {
        get => _host.Settings.TaskbarBadges.OpacityPercent;
        set => SetBadgeSetting(v => _host.Settings.TaskbarBadges.OpacityPercent = v,
            _host.Settings.TaskbarBadges.OpacityPercent, value);
    }

    public string TaskbarBadgesColour
    {
        get => _host.Settings.TaskbarBadges.Colour;
        set
        {
            // Compared ignoring case, so a case-only edit saves nothing.
            if (string.Equals(_host.Settings.TaskbarBadges.Colour, value, StringComparison.OrdinalIgnoreCase))
                return;

            _host.Settings.TaskbarBadges.Colour = value;
            // Normalised before saving, like the other badge settings.
            _host.Settings.TaskbarBadges.Normalise();
            _host.Configuration.SaveSettings();
            Raise(nameof(TaskbarBadgesColour));
        }
    }

    /// <summary>Whether the taskbar shows only the current desktop's windows.</summary>
    public bool TaskbarShowsOnlyCurrentDesktop => TaskbarFilter.ShowsOnlyCurrentDesktop();

    /// <summary>
    /// Normalised and saved only on a real change.
    /// </summary>
    private void SetBadgeSetting(Action<int> assign, int current, int value, [CallerMemberName] string? propertyName = null)
    {
        // On a real change the value is assigned, the badge section normalised, the configuration
        // saved and the property raised.
        if (current == value)
            return;

        assign(value);
        _host.Settings.TaskbarBadges.Normalise();
        _host.Configuration.SaveSettings();
        Raise(propertyName);
    }

    public int TitleBarButtonSizePercent
    {
        get => _host.Settings.TitleBarButton.SizePercent;
        set => SetButtonSetting(v => _host.Settings.TitleBarButton.SizePercent = v,
            _host.Settings.TitleBarButton.SizePercent, value);
    }

    public int TitleBarButtonOpacityPercent
    {
        get => _host.Settings.TitleBarButton.OpacityPercent;
        set => SetButtonSetting(v => _host.Settings.TitleBarButton.OpacityPercent = v,
            _host.Settings.TitleBarButton.OpacityPercent, value);
    }

    public int TitleBarButtonOffset
    {
        get => _host.Settings.TitleBarButtonOffset;
        set => SetButtonSetting(v => _host.Settings.TitleBarButtonOffset = v,
            _host.Settings.TitleBarButtonOffset, value);
    }

    public string TitleBarButtonColour
    {
        get => _host.Settings.TitleBarButton.Colour;
        set
        {
            // An entry differing only in case from the stored colour is treated as unchanged.
            if (string.Equals(_host.Settings.TitleBarButton.Colour, value, StringComparison.OrdinalIgnoreCase))
                return;

            // An entry that does not parse is not stored.
            if (!RgbColour.TryParse(value, out var parsed))
            {
                // Puts the field back to its stored value rather than leaving it half-entered;
                // the preview is unchanged.
                Raise(nameof(TitleBarButtonColour));
                return;
            }

            // The parsed text is stored, not the raw entry.
            _host.Settings.TitleBarButton.Colour = parsed.Text;
            _host.Configuration.SaveSettings();
            _host.ApplyTitleBarButtonSettings();

            Raise(nameof(TitleBarButtonColour));
            Raise(nameof(TitleBarButtonPreview));
            // A colour typed to match a preset selects that preset, and one that matches none
            // clears the selection.
            MatchColourPreset();
        }
    }

    /// <summary>
    /// The swatch's background: the chosen colour at the chosen opacity, drawn from the saved
    /// settings. Frozen, because it is a fresh object each read and the binding does not need
    /// it to stay mutable.
    /// </summary>
    public Brush TitleBarButtonPreview
    {
        get
        {
            var settings = _host.Settings.TitleBarButton;
            var colour = settings.ParsedColour;
            // Alpha uses integer division: 50% gives 50*255/100 = 127, and 100% gives 255. The
            // clamp keeps values outside 0–100 in byte range, so 150% gives 382, clamped to 255.
            var brush = new SolidColorBrush(Color.FromArgb(
                (byte)Math.Clamp(settings.OpacityPercent * 255 / 100, 0, 255),
                colour.R, colour.G, colour.B));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// Compares the stored colour's parsed text with each preset's Hex, ignoring case.
    /// </summary>
    private void MatchColourPreset()
    {
        // The typed value is what matters: a preset is only a way to fill it in.
        var current = _host.Settings.TitleBarButton.ParsedColour.Text;
        var match = ColourPresets.FirstOrDefault(preset =>
            string.Equals(preset.Hex, current, StringComparison.OrdinalIgnoreCase));

        // The field is changed and raised only when the match differs, so an unchanged colour
        // sends no notification.
        if (!ReferenceEquals(_selectedColourPreset, match))
        {
            _selectedColourPreset = match;
            Raise(nameof(SelectedColourPreset));
        }
    }

    /// <summary>
    /// Size and opacity are allocated when the button is wired, so unlike the other toggles
    /// this needs the button rewired before it shows the change.
    /// </summary>
    private void SetButtonSetting(Action<int> assign, int current, int value, [CallerMemberName] string? propertyName = null)
    {
        if (current == value)
            return;

        assign(value);
        // Normalised before saving, then the button is applied and the preview re-raised, since it
        // depends on opacity.
        _host.Settings.TitleBarButton.Normalise();
        _host.Configuration.SaveSettings();
        _host.ApplyTitleBarButtonSettings();

        Raise(propertyName);
        Raise(nameof(TitleBarButtonPreview));
    }

    /// <summary>
    /// Turning it on means taking shortcuts the system normally keeps, so the hotkeys are
    /// applied again; a binding that then cannot be taken is shown on its row.
    /// </summary>
    public bool InterceptReservedHotkeys
    {
        get => _host.Settings.InterceptReservedHotkeys;
        set
        {
            SetSetting(v => _host.Settings.InterceptReservedHotkeys = v,
                _host.Settings.InterceptReservedHotkeys, value);
            // The hotkeys are applied again even when the setting did not change.
            _host.ApplyHotkeys(_host.Configuration.Hotkeys);
        }
    }

    public bool WindowLayoutEnabled
    {
        get => _host.Settings.WindowLayout.Enabled;
        set => SetSetting(v => _host.Settings.WindowLayout.Enabled = v,
            _host.Settings.WindowLayout.Enabled, value);
    }

    public bool WindowLayoutRestoreAutomatically
    {
        get => _host.Settings.WindowLayout.RestoreAutomatically;
        set => SetSetting(v => _host.Settings.WindowLayout.RestoreAutomatically = v,
            _host.Settings.WindowLayout.RestoreAutomatically, value);
    }

    public bool WindowLayoutRestoreOnStartup
    {
        get => _host.Settings.WindowLayout.RestoreOnStartup;
        set => SetSetting(v => _host.Settings.WindowLayout.RestoreOnStartup = v,
            _host.Settings.WindowLayout.RestoreOnStartup, value);
    }

    public int WindowLayoutDelayMilliseconds
    {
        get => _host.Settings.WindowLayout.RestoreDelayMilliseconds;
        set
        {
            // An unchanged delay saves nothing.
            if (_host.Settings.WindowLayout.RestoreDelayMilliseconds == value)
                return;

            _host.Settings.WindowLayout.RestoreDelayMilliseconds = value;
            // Normalised before saving, so the raised value is the one that will be used.
            _host.Settings.WindowLayout.Normalise();
            _host.Configuration.SaveSettings();
            Raise(nameof(WindowLayoutDelayMilliseconds));
        }
    }

    public string WindowLayoutSummary
    {
        get
        {
            // The saved-layout count, with a note added when none fits the current displays.
            var text = Loc.Format("Settings.WindowLayoutSaved", _host.WindowLayout.SavedLayoutCount);
            return _host.WindowLayout.HasLayoutForCurrentDisplays()
                ? text
                : text + "   " + Loc.Get("Settings.WindowLayoutNoneForThese");
        }
    }

    private void RestoreLayoutNow()
    {
        // A negative count means no saved layout fits the current displays.
        var moved = _host.WindowLayout.Restore(false);
        LastAction = moved < 0
            ? Loc.Get("Settings.WindowLayoutNoneForThese")
            : Loc.Format("Settings.WindowLayoutSaved", _host.WindowLayout.SavedLayoutCount);
        // The summary is raised after a restore or forget, since it reads the layout store on each
        // get.
        Raise(nameof(WindowLayoutSummary));
    }

    private void ForgetLayouts()
    {
        _host.WindowLayout.Forget();
        Raise(nameof(WindowLayoutSummary));
    }

    // --- Zones ---------------------------------------------------------------------------

    public ObservableCollection<ZoneMonitorRow> ZoneMonitors { get; } = new();

    public bool ZonesEnabled
    {
        get => _host.Settings.Zones.Enabled;
        set
        {
            SetSetting(v => _host.Settings.Zones.Enabled = v, _host.Settings.Zones.Enabled, value);

            // Applied at once, so the switch takes effect without a restart.
            _host.ZoneSnap.Apply();
        }
    }

    public bool ZonesSeamlessEdges
    {
        get => _host.Settings.Zones.SeamlessEdges;
        set
        {
            SetSetting(v => _host.Settings.Zones.SeamlessEdges = v,
                _host.Settings.Zones.SeamlessEdges, value);

            _host.ZoneSnap.Apply();
        }
    }

    public bool ZonesSnapWhileDragging
    {
        get => _host.Settings.Zones.SnapWhileDragging;
        set
        {
            SetSetting(v => _host.Settings.Zones.SnapWhileDragging = v,
                _host.Settings.Zones.SnapWhileDragging, value);

            _host.ZoneSnap.Apply();
        }
    }

    /// <summary>
    /// One row per connected monitor, with its zone settings.
    /// </summary>
    public void RefreshZoneMonitors()
    {
        // Each row gets its monitor's entry from the zone settings and SaveZones as its save
        // callback.
        ZoneMonitors.Clear();
        foreach (var monitor in _host.WindowManager.GetMonitors())
        {
            ZoneMonitors.Add(new ZoneMonitorRow(monitor,
                _host.Settings.Zones.For(monitor.Number),
                SaveZones));
        }
    }

    /// <summary>
    /// Saved rather than queued: the next drag must read what was just set. Normalised the
    /// way Load would, so a value typed past a limit is shown as it will behave.
    /// </summary>
    private void SaveZones()
    {
        _host.Settings.Zones.Normalise();
        _host.Configuration.SaveSettings();
    }

    private void AddZoneHotkeys()
    {
        // Fewer than two zones leaves nothing worth binding.
        var slots = _host.Settings.Zones.MaximumZoneCount;
        if (slots <= 1)
        {
            LastAction = Loc.Get("Zones.NoZones");
            return;
        }

        // Added rather than replaced, and only for an id nothing here already uses: a
        // keyboard shortcut is a habit, so quietly taking one away would punish the one
        // button that was offered for trying it.
        var hotkeys = _host.Configuration.Hotkeys.ToList();
        var added = 0;
        // Example: with 3 slots and zone-2 already present, zone-1 and zone-3 are added as
        // Ctrl+Alt+1 and Ctrl+Alt+3, so added is 2.
        for (var zone = 1; zone <= slots; zone++)
        {
            var id = "zone-" + zone;
            if (hotkeys.Any(hotkey => string.Equals(hotkey.Id, id, StringComparison.OrdinalIgnoreCase)))
                continue;

            var hotkey = new HotkeyDefinition
            {
                Id = id,
                Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Alt,
                Key = HotkeyKey.D1 + (zone - 1),
                Command = new CommandDefinition(CommandType.MoveWindowToZone),
            };
            // Stored in invariant form, like desktop numbers.
            hotkey.Command.Parameters["zone"] = zone.ToString(System.Globalization.CultureInfo.InvariantCulture);

            hotkeys.Add(hotkey);
            added++;
        }

        // When nothing is added, neither the flag nor the hotkeys are saved.
        if (added == 0)
        {
            LastAction = Loc.Format("Zones.HotkeysAdded", 0);
            return;
        }

        // Recorded together with the hotkeys themselves.
        _host.Settings.Zones.HotkeysAdded = true;
        _host.Configuration.SaveSettings();
        // The new list keeps every existing binding.
        _host.ApplyHotkeys(hotkeys);
        LastAction = Loc.Format("Zones.HotkeysAdded", added);
    }

    /// <summary>
    /// The path is opened through the shell, which hands it to its default handler.
    /// </summary>
    private void OpenFolder(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // Shown, so a failure to open the folder is not silent.
            LastAction = ex.Message;
        }
    }
}
