namespace VirtualDeskManager.Core.Models;

/// <summary>A physical display reported by the operating system.</summary>
/// <param name="Number">One-based display number in the order returned by the system.</param>
/// <param name="Bounds">Full screen rectangle of the display.</param>
/// <param name="WorkingArea">Usable rectangle excluding the taskbar and app bars.</param>
/// <param name="IsPrimary">True when this is the primary display.</param>
public sealed record MonitorInfo(int Number, WindowBounds Bounds, WindowBounds WorkingArea, bool IsPrimary)
{
    /// <summary>Short description for diagnostics.</summary>
    public override string ToString() => $"{Number}: {Bounds.Width}x{Bounds.Height}" + (IsPrimary ? " (primary)" : "");
}
