using System.Text.RegularExpressions;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>
/// Edits one rule: its name, which windows it matches and what it does to them. TryBuild returns
/// the finished rule, keeping the edited rule's Id and Priority, or null with the reason in Error.
/// </summary>
public sealed class RuleEditorViewModel : ObservableObject
{
    private readonly WindowRule? _existing;
    private string _name;
    private bool _enabled;
    private string _processName;
    private string _executablePath;
    private string _titleContains;
    private string _titleRegex;
    private string _windowClass;
    private WindowInfo? _selectedApplication;
    private string _desktop;
    private MonitorChoice _selectedMonitor;
    private bool? _alwaysOnTop;
    private bool? _pinWindow;
    private bool? _pinApplication;
    private bool? _maximized;
    private string _error = "";

    public RuleEditorViewModel(WindowRule? existing, IReadOnlyList<WindowInfo> applications,
        List<string> desktopNames, List<MonitorChoice> monitors)
    {
        _existing = existing;
        Applications = applications;
        Desktops = desktopNames;

        var source = existing ?? new WindowRule();
        _name = source.Name;
        _enabled = source.Enabled;
        _processName = source.Match.ProcessName ?? "";
        _executablePath = source.Match.ExecutablePath ?? "";
        _titleContains = source.Match.TitleContains ?? "";
        _titleRegex = source.Match.TitleRegex ?? "";
        _windowClass = source.Match.WindowClass ?? "";
        _desktop = source.Actions.Desktop ?? "";
        _alwaysOnTop = source.Actions.AlwaysOnTop;
        _pinWindow = source.Actions.PinWindow;
        _pinApplication = source.Actions.PinApplication;
        _maximized = source.Actions.Maximized;

        // Number 0 stands for "leave the monitor alone"; a saved monitor that is not connected now
        // is still offered, so editing the rule does not drop it.
        Monitors = [new MonitorChoice(0, Loc.Get("RuleEditor.MonitorUnchanged")), .. monitors];
        if (source.Actions.Monitor is int number && Monitors.All(m => m.Number != number))
        {
            Monitors.Add(new MonitorChoice(number, Loc.Format("Zones.Monitor", number)));
        }

        _selectedMonitor = Monitors.First(m => m.Number == (source.Actions.Monitor ?? 0));
    }

    public string Title => Loc.Get(_existing is null ? "RuleEditor.TitleNew" : "RuleEditor.TitleEdit");

    /// <summary>The applications with a window open, to fill the match from.</summary>
    public IReadOnlyList<WindowInfo> Applications { get; }

    /// <summary>Desktop names and numbers; the desktop box also takes free text.</summary>
    public List<string> Desktops { get; }

    public List<MonitorChoice> Monitors { get; }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }

    /// <summary>
    /// Picking an application matches every window of it by process name, as RuleFactory does, and
    /// names an unnamed rule after it.
    /// </summary>
    public WindowInfo? SelectedApplication
    {
        get => _selectedApplication;
        set
        {
            if (!Set(ref _selectedApplication, value) || value is null)
            {
                return;
            }

            ProcessName = value.ProcessName;
            if (string.IsNullOrWhiteSpace(Name))
            {
                Name = value.ProcessName;
            }
        }
    }

    public string ProcessName
    {
        get => _processName;
        set => Set(ref _processName, value);
    }

    public string ExecutablePath
    {
        get => _executablePath;
        set => Set(ref _executablePath, value);
    }

    public string TitleContains
    {
        get => _titleContains;
        set => Set(ref _titleContains, value);
    }

    public string TitleRegex
    {
        get => _titleRegex;
        set => Set(ref _titleRegex, value);
    }

    public string WindowClass
    {
        get => _windowClass;
        set => Set(ref _windowClass, value);
    }

    /// <summary>The target desktop, by name or number; empty leaves the desktop alone.</summary>
    public string Desktop
    {
        get => _desktop;
        set => Set(ref _desktop, value);
    }

    public MonitorChoice SelectedMonitor
    {
        get => _selectedMonitor;
        set => Set(ref _selectedMonitor, value);
    }

    // Each action is three-state: null leaves the property alone, false turns it off.
    public bool? AlwaysOnTop
    {
        get => _alwaysOnTop;
        set => Set(ref _alwaysOnTop, value);
    }

    public bool? PinWindow
    {
        get => _pinWindow;
        set => Set(ref _pinWindow, value);
    }

    public bool? PinApplication
    {
        get => _pinApplication;
        set => Set(ref _pinApplication, value);
    }

    public bool? Maximized
    {
        get => _maximized;
        set => Set(ref _maximized, value);
    }

    public string Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// <summary>The rule as edited, or null when it is not valid yet.</summary>
    public WindowRule? TryBuild()
    {
        var old = _existing?.Actions;
        var rule = new WindowRule
        {
            Id = _existing?.Id ?? Guid.NewGuid(),
            Priority = _existing?.Priority ?? 0,
            Name = Name.Trim(),
            Enabled = Enabled,
            Match = new WindowMatcher
            {
                ProcessName = Blank(ProcessName),
                ExecutablePath = Blank(ExecutablePath),
                TitleContains = Blank(TitleContains),
                TitleRegex = Blank(TitleRegex),
                WindowClass = Blank(WindowClass),
            },
            // The actions this editor does not show are kept as they were.
            Actions = new WindowActions
            {
                Desktop = Blank(Desktop),
                Monitor = SelectedMonitor.Number > 0 ? SelectedMonitor.Number : null,
                AlwaysOnTop = AlwaysOnTop,
                PinWindow = PinWindow,
                PinApplication = PinApplication,
                Maximized = Maximized,
                Bounds = old?.Bounds,
                ReuseExistingWindow = old?.ReuseExistingWindow,
                NewInstance = old?.NewInstance,
            },
        };

        var issues = new List<ValidationIssue>();
        if (rule.Name.Length == 0)
        {
            issues.Add(ValidationIssue.RuleNeedsName);
        }

        if (!rule.Match.HasAnyCriteria)
        {
            issues.Add(ValidationIssue.RuleNeedsCriteria);
        }
        else if (rule.Match.TitleRegex is { } pattern && !IsValidRegex(pattern))
        {
            issues.Add(ValidationIssue.RuleInvalidRegex);
        }

        if (!rule.Actions.HasAny)
        {
            issues.Add(ValidationIssue.RuleNeedsActions);
        }

        Error = string.Join(" ", issues.Select(i => Loc.Get($"Validation.{i}")));
        return issues.Count == 0 ? rule : null;
    }

    private static string? Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static bool IsValidRegex(string pattern)
    {
        try
        {
            _ = new Regex(pattern);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
