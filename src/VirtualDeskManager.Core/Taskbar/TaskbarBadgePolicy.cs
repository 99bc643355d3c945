using VirtualDeskManager.Core.Configuration;

namespace VirtualDeskManager.Core.Taskbar;

/// <summary>
/// Decides what a window's taskbar button should read, from desktop numbers alone - which
/// makes it testable without a display, and keeps the rule in one place rather than scattered
/// through whatever repaints the taskbar.
/// </summary>
public static class TaskbarBadgePolicy
{
    public const string Everywhere = "∞";
    public const string Several = "…";
    public const string Beyond = "+";

    /// <param name="desktops">
    /// The desktops the window is on, already translated into Windows' plain 1..N numbering.
    /// An empty sequence draws nothing, which is the same as not decorating at all.
    /// </param>
    public static TaskbarBadge For(
        IReadOnlyList<int> desktops, bool pinned, int current, TaskbarBadgeSettings settings)
    {
        ArgumentNullException.ThrowIfNull(desktops);
        ArgumentNullException.ThrowIfNull(settings);

        // Outranks the number on purpose: a pinned window is on every desktop.
        if (pinned)
        {
            return new TaskbarBadge(Everywhere);
        }

        // Zero and negative numbers are dropped and repeats collapse, so [3, 3, 0] reads as one
        // desktop, 3, not several.
        var distinct = desktops.Where(n => n > 0).Distinct().OrderBy(n => n).ToList();

        if (distinct.Count == 0)
        {
            return TaskbarBadge.None;
        }

        // More than one distinct desktop gets the ellipsis whatever the numbers are; the sort does
        // not change which text is returned.
        if (distinct.Count > 1)
        {
            return new TaskbarBadge(Several);
        }

        var number = distinct[0];

        // Hiding applies only to a single-desktop window; the ellipsis still shows even when the
        // current desktop is among several.
        if (settings.HideWhenCurrent && number == current)
        {
            return TaskbarBadge.None;
        }

        // One character only: desktops 1 to 9 show their digit, 10 and above all read as the plus
        // sign.
        return new TaskbarBadge(number <= 9 ? number.ToString() : Beyond);
    }
}
