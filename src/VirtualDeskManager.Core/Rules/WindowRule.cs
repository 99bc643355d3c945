using System.Text.Json.Serialization;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Rules;

/// <summary>
/// A persisted window rule: a matcher and the actions to apply to the windows it matches.
/// </summary>
public sealed class WindowRule
{
    /// <summary>
    /// Each new instance gets a fresh Guid. Deserialising replaces it when the stored data has an
    /// Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    public bool Enabled { get; set; } = true;

    public WindowMatcher Match { get; set; } = new();

    public WindowActions Actions { get; set; } = new();

    /// <summary>
    /// Defaults to 0. A higher value wins, and equal values fall back to list order.
    /// </summary>
    public int Priority { get; set; }

    public override string ToString() => $"{Name} (priority {Priority})";
}

/// <summary>
/// What to match a window against. All specified criteria must match (AND); an empty
/// matcher matches nothing at all, so a sloppy rule cannot pin every window on the desktop.
/// </summary>
public sealed class WindowMatcher
{
    /// <summary>Executable name without the extension, e.g. "Code". Case-insensitive.</summary>
    public string? ProcessName { get; set; }

    /// <summary>Full executable path. May contain '*' and '?' wildcards, otherwise matched exactly.</summary>
    public string? ExecutablePath { get; set; }

    /// <summary>Case-insensitive substring of the window title.</summary>
    public string? TitleContains { get; set; }

    /// <summary>Regular expression matched (not anchored) against the window title.</summary>
    public string? TitleRegex { get; set; }

    /// <summary>Exact window class name, e.g. "CabinetWClass" for File Explorer.</summary>
    public string? WindowClass { get; set; }

    /// <summary>
    /// Computed from the fields and excluded from JSON, so it is never stored.
    /// </summary>
    [JsonIgnore]
    public bool HasAnyCriteria =>
        !string.IsNullOrWhiteSpace(ProcessName) ||
        !string.IsNullOrWhiteSpace(ExecutablePath) ||
        !string.IsNullOrWhiteSpace(TitleContains) ||
        !string.IsNullOrWhiteSpace(TitleRegex) ||
        !string.IsNullOrWhiteSpace(WindowClass);

    /// <summary>Human readable summary for the UI, e.g. "process=Code and title contains \"main.cs\"".</summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(ProcessName))
        {
            parts.Add("process=" + ProcessName);
        }
        if (!string.IsNullOrWhiteSpace(ExecutablePath))
        {
            parts.Add("path=" + ExecutablePath);
        }
        if (!string.IsNullOrWhiteSpace(TitleContains))
        {
            parts.Add("title contains \"" + TitleContains + "\"");
        }
        if (!string.IsNullOrWhiteSpace(TitleRegex))
        {
            parts.Add("title matches /" + TitleRegex + "/");
        }
        if (!string.IsNullOrWhiteSpace(WindowClass))
        {
            parts.Add("class=" + WindowClass);
        }
        // A matcher with no criteria describes itself as "(no criteria)", matching the fact that
        // it never matches.
        return parts.Count == 0 ? "(no criteria)" : string.Join(" and ", parts);
    }
}

/// <summary>
/// What to do once a rule matches. Fields left null are not touched, so a rule can
/// e.g. only pin without moving anything. Per-field precedence between competing rules
/// is highest priority first, and within one evaluation a field can only be set once:
/// the first (highest priority, list order) matching rule wins for each field.
/// </summary>
public sealed class WindowActions
{
    /// <summary>Virtual desktop name this rule assigns the window to.</summary>
    public string? Desktop { get; set; }

    /// <summary>
    /// For every action, null means the property is left alone, while false actively turns it off.
    /// </summary>
    public bool? AlwaysOnTop { get; set; }

    /// <summary>Keep this window following the user across all desktops.</summary>
    public bool? PinWindow { get; set; }

    /// <summary>Keep every window of the owning application following the user across all desktops.</summary>
    public bool? PinApplication { get; set; }

    /// <summary>Zero based monitor index.</summary>
    public int? Monitor { get; set; }

    public bool? Maximized { get; set; }

    public WindowBounds? Bounds { get; set; }

    /// <summary>Activate an already open window of the same application instead of starting a new instance.</summary>
    public bool? ReuseExistingWindow { get; set; }

    /// <summary>Always start a new instance even if one is already open.</summary>
    public bool? NewInstance { get; set; }

    /// <summary>True when any action is set; computed, so never stored.</summary>
    [JsonIgnore]
    public bool HasAny =>
        Desktop is not null || AlwaysOnTop.HasValue || PinWindow.HasValue || PinApplication.HasValue ||
        Monitor.HasValue || Maximized.HasValue || Bounds.HasValue || ReuseExistingWindow.HasValue ||
        NewInstance.HasValue;

    /// <summary>Human readable summary for the UI, e.g. "pin window, monitor 1, maximized".</summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (AlwaysOnTop is { } aot)
        {
            parts.Add(aot ? "always on top" : "not always on top");
        }
        if (PinWindow is { } pinWindow)
        {
            parts.Add(pinWindow ? "pin window" : "unpin window");
        }
        if (PinApplication is { } pinApp)
        {
            parts.Add(pinApp ? "pin application" : "unpin application");
        }
        if (Desktop is not null)
        {
            parts.Add("desktop \"" + Desktop + "\"");
        }
        if (Monitor is { } monitor)
        {
            parts.Add($"monitor {monitor}");
        }
        if (Maximized is { } maximized)
        {
            parts.Add(maximized ? "maximized" : "restored");
        }
        if (Bounds is { } bounds)
        {
            parts.Add($"bounds {bounds}");
        }
        if (ReuseExistingWindow is { } reuse)
        {
            parts.Add(reuse ? "reuse the open window" : "always a new window");
        }
        if (NewInstance is { } newInstance)
        {
            parts.Add(newInstance ? "always a new instance" : "not always a new instance");
        }
        return parts.Count == 0 ? "(no actions)" : string.Join(", ", parts);
    }
}
