using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Rules;

/// <summary>
/// Turns a rule's "Move to Desktop" value into a real desktop.
///
/// A rule may name the target by its number, <i>by its name</i>, or by id.
///
/// Matching the name matters because what a user sees on screen is the <i>name</i>. The
/// number still resolves: it is the handle the Windows taskbar works in, and rules written
/// against it keep working.
/// </summary>
public static class DesktopResolver
{
    /// <remarks>
    /// Returns <see langword="null"/> when nothing resolves. Callers must treat that as "skip
    /// and log" - handing a window a guessed desktop would be worse than leaving it be.
    /// </remarks>
    public static VirtualDesktopInfo? Resolve(string value, IReadOnlyList<VirtualDesktopInfo> desktops)
    {
        // Whitespace-only values and an empty desktop list both resolve to nothing rather than
        // throwing.
        if (string.IsNullOrWhiteSpace(value) || desktops.Count == 0)
        {
            return null;
        }

        var wanted = value.Trim();

        // Name first: it is what the user can see, and a desktop can be called "2" as easily
        // as anything else, so the number check must come after it or a rule for the desktop
        // *named* 2 would send the window to the *second* one.
        var byName = desktops.FirstOrDefault(d =>
            d.HasName && string.Equals(d.Name, wanted, StringComparison.CurrentCultureIgnoreCase));

        if (byName is not null)
        {
            return byName;
        }

        // Invariant parsing so a rule's number is read the same way on every locale; values
        // outside 1..Count fall through to the id check.
        if (int.TryParse(wanted, System.Globalization.NumberStyles.Integer,
                         System.Globalization.CultureInfo.InvariantCulture, out var number)
            && number >= 1 && number <= desktops.Count)
        {
            // Windows' own numbering is simply the order it lists its desktops in - 1-based.
            return desktops[number - 1];
        }

        // Only a GUID of a desktop present in the list resolves; a well-formed but unknown id
        // gives null.
        return Guid.TryParse(wanted, out var id)
            ? desktops.FirstOrDefault(d => d.Id == id)
            : null;
    }

    /// <summary>
    /// What a rule's desktop reads as in the UI - the name when there is one, because that is
    /// the identity the user picked; the number otherwise.
    /// </summary>
    public static string Describe(VirtualDesktopInfo desktop) =>
        desktop.HasName ? desktop.Name : desktop.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
