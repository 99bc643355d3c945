namespace VirtualDeskManager.Core.Models;

/// <summary>
/// The arrangement of the available virtual desktops: their names, in order.
///
/// This is what decides whether a saved preset can still be played back. A preset names
/// desktops, and names are not identities — if the user renames, reorders or deletes
/// desktops, "Desktop 2" may be the one they removed, so the preset must be refused
/// rather than quietly moving windows somewhere else.
/// </summary>
public sealed class DesktopLayout
{
    public List<string> Names { get; set; } = new();

    public int Count => Names.Count;

    public bool IsEmpty => Names.Count == 0;

    public static DesktopLayout From(IEnumerable<VirtualDesktopInfo> desktops) => new()
    {
        Names = desktops.Select(d => d.Name ?? string.Empty).ToList(),
    };

    /// <summary>Same number of desktops, same names, same order.</summary>
    public bool Matches(DesktopLayout? other)
        => other is not null && Names.SequenceEqual(other.Names, StringComparer.Ordinal);

    /// <summary>
    /// Copies the list, so changes to the clone do not affect this layout.
    /// </summary>
    public DesktopLayout Clone() => new() { Names = new List<string>(Names) };
}
