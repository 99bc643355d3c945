using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Rules;

/// <summary>
/// Builds the rule shapes that the UI needs, so dialogs and tests do not manufacture
/// rules field-by-field.
/// </summary>
public static class RuleFactory
{
    /// <summary>
    /// A rule that pins every window owned by the given application.
    ///
    /// Matching is on the executable name alone: "every window of this app", not
    /// "this one window today" — a window title can change ("inbox - mail") and the
    /// pin should not have to be redone for that.
    /// </summary>
    public static WindowRule ForApplication(WindowInfo window, WindowActions actions)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(actions);

        return new WindowRule
        {
            Id = Guid.NewGuid(),
            Name = FriendlyName(window),
            Enabled = true,
            Priority = 100,
            Match = new WindowMatcher { ProcessName = window.ProcessName },
            Actions = actions,
        };
    }

    /// <summary>
    /// The existing rule, if any, that matches every window of <paramref name="processName"/>
    /// by process name alone. Returns null when <paramref name="processName"/> is empty.
    /// Used to pre-fill the pin-app dialog so it edits rather than duplicates.
    /// </summary>
    public static WindowRule? FindForApplication(IEnumerable<WindowRule> rules, string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return null;
        }

        // Only a rule that matches on process name alone counts. A rule that also filters by path,
        // title or class covers only some of the app's windows and is not returned. If several
        // qualify, the first in list order is returned.
        return rules.FirstOrDefault(rule =>
            !string.IsNullOrWhiteSpace(rule.Match.ProcessName) &&
            string.IsNullOrWhiteSpace(rule.Match.ExecutablePath) &&
            string.IsNullOrWhiteSpace(rule.Match.TitleContains) &&
            string.IsNullOrWhiteSpace(rule.Match.TitleRegex) &&
            string.IsNullOrWhiteSpace(rule.Match.WindowClass) &&
            RuleEngine.ProcessNameMatches(rule.Match.ProcessName!, processName));
    }

    /// <summary>
    /// Copies every action that <paramref name="extra"/> sets onto <paramref name="target"/>,
    /// overwriting the target's value for that field.
    /// </summary>
    public static void Merge(WindowActions target, WindowActions extra)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(extra);
        // Only non-null fields are copied. A null in extra leaves the target's value as it was, so
        // extra can never clear a field.
        if (extra.Desktop is not null)
        {
            target.Desktop = extra.Desktop;
        }
        if (extra.AlwaysOnTop is not null)
        {
            target.AlwaysOnTop = extra.AlwaysOnTop;
        }
        if (extra.PinWindow is not null)
        {
            target.PinWindow = extra.PinWindow;
        }
        if (extra.PinApplication is not null)
        {
            target.PinApplication = extra.PinApplication;
        }
        if (extra.Monitor is not null)
        {
            target.Monitor = extra.Monitor;
        }
        if (extra.Maximized is not null)
        {
            target.Maximized = extra.Maximized;
        }
        if (extra.Bounds is not null)
        {
            target.Bounds = extra.Bounds;
        }
        if (extra.ReuseExistingWindow is not null)
        {
            target.ReuseExistingWindow = extra.ReuseExistingWindow;
        }
        if (extra.NewInstance is not null)
        {
            target.NewInstance = extra.NewInstance;
        }
    }

    private static string FriendlyName(WindowInfo window)
    {
        var process = window.ProcessName;
        if (string.IsNullOrWhiteSpace(process))
        {
            // With no process name, the title becomes the rule name, and "Rule" is used when the
            // title is empty too.
            return window.Title.Length > 0 ? window.Title : "Rule";
        }
        return process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? process[..^".exe".Length]
            : process;
    }
}
