using System.Collections.Generic;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;

namespace VirtualDeskManager.App.Localization;

/// <summary>
/// Localized display strings for enum values, command results and rule summaries.
/// </summary>
public static class UiText
{
    /// <summary>Display text for a command kind, e.g. "Pin current window".</summary>
    public static string Command(CommandType type)
    {
        // The resource key is built from the enum member name, so renaming a member also changes
        // the key it looks up.
        return Loc.Get("Command." + type);
    }

    /// <summary>
    /// Display text for a parsed command (command name plus its salient target,
    /// e.g. "Pin to desktop 2" or "Switch to desktop 3"). Falls back to the
    /// plain kind text when the targetted integer can't be read.
    /// </summary>
    public static string Command(CommandDefinition command)
    {
        var baseText = Command(command.Type);

        // Only these two kinds carry a desktop number worth showing; every other kind, or a
        // missing or unreadable "number" value, yields the plain kind text.
        if ((command.Type is CommandType.MoveWindowToDesktop or CommandType.SwitchToDesktop)
            && command.TryGetInt("number", out var number))
        {
            // With base text "Switch to desktop" and number 3 this gives "Switch to desktop 3".
            return $"{baseText} {number}";
        }

        return baseText;
    }

    /// <summary>Display text for an operation status.</summary>
    public static string Status(OperationStatus status)
    {
        return Loc.Get("Status." + status);
    }

    /// <summary>Localized yes/no word for a boolean flag.</summary>
    public static string YesNo(bool value)
    {
        return Loc.Get(value ? "Common.Yes" : "Common.No");
    }

    /// <summary>
    /// Human-readable outcome of a command: the localized status, followed by
    /// the raw <see cref="OperationResult.Error"/> text when there is one.
    /// </summary>
    public static string Describe(OperationResult result)
    {
        // Whitespace-only error text counts as no error, so the status appears alone without a
        // trailing space.
        if (string.IsNullOrWhiteSpace(result.Error))
        {
            return Status(result.Status);
        }

        // The error text is appended as is, without localization, after a single space.
        return $"{Status(result.Status)} {result.Error}";
    }

    /// <summary>Human-readable window-match-predicate summary.</summary>
    public static string DescribeMatch(WindowMatcher matcher)
    {
        // Blank matcher fields are skipped; the parts keep a fixed order of process, path, title
        // text, title pattern and class.
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(matcher.ProcessName))
        {
            parts.Add(Loc.Format("Match.Process", matcher.ProcessName));
        }

        if (!string.IsNullOrWhiteSpace(matcher.ExecutablePath))
        {
            parts.Add(Loc.Format("Match.Path", matcher.ExecutablePath));
        }

        if (!string.IsNullOrWhiteSpace(matcher.TitleContains))
        {
            parts.Add(Loc.Format("Match.TitleContains", matcher.TitleContains));
        }

        if (!string.IsNullOrWhiteSpace(matcher.TitleRegex))
        {
            parts.Add(Loc.Format("Match.TitleMatches", matcher.TitleRegex));
        }

        if (!string.IsNullOrWhiteSpace(matcher.WindowClass))
        {
            parts.Add(Loc.Format("Match.Class", matcher.WindowClass));
        }

        // With no criteria set, the "none" text is shown instead of an empty string; otherwise the
        // parts are joined with the localized "and" separator.
        return parts.Count == 0 ? Loc.Get("Match.None") : string.Join(Loc.Get("Match.And"), parts);
    }

    /// <summary>Human-readable window-actions summary.</summary>
    public static string DescribeActions(WindowActions actions)
    {
        var parts = new List<string>();

        // A null flag means the action leaves that setting unchanged, so it is left out of the
        // summary; false still produces the "off" text.
        if (actions.AlwaysOnTop is { } alwaysOnTop)
        {
            parts.Add(Loc.Get(alwaysOnTop ? "Act.AlwaysOnTopOn" : "Act.AlwaysOnTopOff"));
        }

        if (actions.PinWindow is { } pinWindow)
        {
            parts.Add(Loc.Get(pinWindow ? "Act.PinWindowOn" : "Act.PinWindowOff"));
        }

        if (actions.PinApplication is { } pinApplication)
        {
            parts.Add(Loc.Get(pinApplication ? "Act.PinApplicationOn" : "Act.PinApplicationOff"));
        }

        if (actions.Desktop is not null)
        {
            parts.Add(Loc.Format("Act.Desktop", actions.Desktop));
        }

        if (actions.Monitor is { } monitor)
        {
            parts.Add(Loc.Format("Act.Monitor", monitor));
        }

        if (actions.Maximized is { } maximized)
        {
            parts.Add(Loc.Get(maximized ? "Act.Maximized" : "Act.Restored"));
        }

        if (actions.Bounds is { } bounds)
        {
            parts.Add(Loc.Format("Act.Bounds", bounds.ToString()));
        }

        // Action parts use a fixed comma separator, unlike match parts, which use a localized
        // separator.
        return parts.Count == 0 ? Loc.Get("Act.None") : string.Join(", ", parts);
    }
}
