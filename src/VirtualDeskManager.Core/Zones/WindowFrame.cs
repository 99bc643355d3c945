namespace VirtualDeskManager.Core.Zones;

using VirtualDeskManager.Core.Models;

/// <summary>
/// A window's placed rectangle includes an invisible resize frame around what is drawn.
/// </summary>
public static class WindowFrame
{
    /// <summary>
    /// The rectangle to place a window at so that its visible frame lands on <paramref name="wanted"/>,
    /// given where it is placed now and what of that is visible.
    /// </summary>
    public static WindowBounds Adjust(WindowBounds wanted, WindowBounds placed, WindowBounds visible) => new(
        wanted.X - (visible.X - placed.X),
        wanted.Y - (visible.Y - placed.Y),
        wanted.Width + (placed.Width - visible.Width),
        wanted.Height + (placed.Height - visible.Height));
}
