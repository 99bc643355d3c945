using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;

namespace VirtualDeskManager.Core.Desktops;

/// <summary>
/// The parts of removing a desktop that are not the switch.
/// </summary>
/// <remarks>
/// Removing a desktop is not deleting a window: the windows on it are
/// not closed but moved to a neighbour, and which neighbour is decided
/// here.
/// </remarks>
public static class DesktopRemoval
{
    /// <summary>
    /// Whether the desktop can be removed. The last one cannot: Windows
    /// always has at least one.
    /// </summary>
    public static bool CanRemove(IReadOnlyList<VirtualDesktopInfo> desktops, Guid desktopId)
    {
        ArgumentNullException.ThrowIfNull(desktops);
        // Also false for an id that is not in the list, so Destination never has to handle a
        // missing desktop.
        return desktops.Count > 1 && desktops.Any(d => d.Id == desktopId);
    }

    /// <summary>
    /// The desktop that the windows are moved to.
    /// </summary>
    /// <remarks>
    /// The neighbour on the left, or on the right when the desktop is the
    /// first.
    /// </remarks>
    public static VirtualDesktopInfo? Destination(IReadOnlyList<VirtualDesktopInfo> desktops, Guid desktopId)
    {
        if (!CanRemove(desktops, desktopId))
        {
            return null;
        }

        var ordered = desktops.ToList();
        var index = ordered.FindIndex(d => d.Id == desktopId);
        // With index 0 the right neighbour at 1 exists, because CanRemove required at least two
        // desktops.
        return desktops[index > 0 ? index - 1 : 1];
    }

    /// <summary>
    /// The rules that place a window on this desktop.
    /// </summary>
    /// <remarks>
    /// Removing the desktop does not take the rules with it, so the rule
    /// simply fails from then on and its window is left where it is. The
    /// user is told which rules are about the desktop, so removing it is
    /// not a surprise later.
    /// </remarks>
    public static IReadOnlyList<WindowRule> RulesUsing(
        IEnumerable<WindowRule> rules,
        IReadOnlyList<VirtualDesktopInfo> desktops,
        Guid desktopId)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(desktops);
        return rules
            .Where(r =>
            {
                var name = r.Actions?.Desktop;
                // A rule without a target desktop cannot point at this one.
                if (string.IsNullOrWhiteSpace(name))
                {
                    return false;
                }

                // Resolved against the current list, so a rule naming the desktop by name or by
                // position is found as long as it resolves to this id.
                var target = DesktopResolver.Resolve(name, desktops);
                return target is not null && target.Id == desktopId;
            })
            .ToList();
    }
}
