using VirtualDeskManager.Core.Configuration;

namespace VirtualDeskManager.Core.Desktops;

/// <summary>
/// Where the drop-down console rests and slides, and where its pin tab
/// and resize grips are.
/// </summary>
public static class DropDownConsoleLayout
{
    /// <summary>
    /// The tab, just below the console's bottom edge near its right end;
    /// inside the console when the screen ends there.
    /// </summary>
    public static LayoutRect PinTab(LayoutRect console, LayoutRect screen, int size)
    {
        // Clamped to 1 so a zero or negative size still yields a tab with an area.
        size = Math.Max(1, size);

        // Two tab sizes in from the right end, but never left of the console: with console 100 to
        // 400 and size 20 the tab starts at 360.
        var left = Math.Max(console.Left, console.Right - size * 2);
        var top = console.Bottom;
        // If the tab would run past the bottom of the screen it moves up to sit on the console's
        // last rows.
        if (top + size > screen.Bottom)
        {
            top = console.Bottom - size;
        }

        return new LayoutRect(left, top, size, size);
    }

    /// <summary>
    /// Everything the console can be dragged by.
    /// </summary>
    /// <remarks>
    /// A strip along each side and the bottom, and a square at each bottom
    /// corner. The strips stop short of the corners, so every point
    /// belongs to one zone only.
    /// </remarks>
    public static IReadOnlyDictionary<ConsoleResizeEdge, LayoutRect> ResizeGrips(LayoutRect console, LayoutRect screen, int thickness)
    {
        thickness = Math.Max(1, thickness);

        // Outward where the screen allows it, inward where it does not.
        var left = console.Left - thickness >= screen.Left ? console.Left - thickness : console.Left;
        // Outside, the strip starts at the right edge; inside, it ends there.
        var right = console.Right + thickness <= screen.Right ? console.Right : console.Right - thickness;
        var bottom = console.Bottom + thickness <= screen.Bottom ? console.Bottom : console.Bottom - thickness;
        // A corner square is three strips wide, so the corners are easier to hit than the edges.
        var corner = thickness * 3;

        return new Dictionary<ConsoleResizeEdge, LayoutRect>
        {
            [ConsoleResizeEdge.Left] = new(left, console.Top, thickness, Math.Max(1, console.Height - corner)),
            [ConsoleResizeEdge.Right] = new(right, console.Top, thickness, Math.Max(1, console.Height - corner)),
            [ConsoleResizeEdge.Bottom] = new(console.Left + corner, bottom, Math.Max(1, console.Width - corner * 2), thickness),
            [ConsoleResizeEdge.BottomLeft] = new(left, bottom + thickness - corner, corner, corner),
            [ConsoleResizeEdge.BottomRight] = new(right + thickness - corner, bottom + thickness - corner, corner, corner),
        };
    }

    /// <summary>
    /// Width and height, in percent of the screen, that a drag asks for.
    /// </summary>
    /// <remarks>
    /// Percentages rather than pixels, because the console's size is kept
    /// in percent of the screen.
    /// </remarks>
    public static (int WidthPercent, int HeightPercent) Resize(LayoutRect screen, LayoutRect start, ConsoleResizeEdge edge, int dx, int dy)
    {
        // Width changes by twice the drag, because the console stays centred and both sides move:
        // dragging the right edge 50 pixels widens it by 100.
        var width = edge switch
        {
            ConsoleResizeEdge.Right or ConsoleResizeEdge.BottomRight => start.Width + dx * 2,
            ConsoleResizeEdge.Left or ConsoleResizeEdge.BottomLeft => start.Width - dx * 2,
            _ => start.Width, // Bottom: centred, so width is untouched
        };
        var height = edge is ConsoleResizeEdge.Bottom or ConsoleResizeEdge.BottomLeft or ConsoleResizeEdge.BottomRight
            ? start.Height + dy
            : start.Height;
        return (Percent(width, screen.Width), Percent(height, screen.Height));
    }

    private static int Percent(int size, int total)
    {
        // A screen with no width or height yields 100 instead of dividing by zero; otherwise the
        // result is 10 to 100, e.g. 960 of 1920 gives 50.
        return total <= 0 ? 100 : Math.Clamp((int)Math.Round(size * 100.0 / total), 10, 100);
    }

    /// <summary>
    /// Where the console is at a moment of its animation.
    /// </summary>
    /// <remarks>
    /// <paramref name="progress"/> runs from 0 (fully above its resting
    /// place) to 1 (where it rests).
    /// </remarks>
    public static LayoutRect At(LayoutRect screen, DropDownConsoleSettings settings, double progress)
    {
        var target = Target(screen, settings);
        // NaN is treated as finished, so a bad value shows the console at rest rather than at an
        // undefined place.
        progress = double.IsNaN(progress) ? 1 : Math.Clamp(progress, 0, 1);

        var eased = Ease(progress);
        // The part still above its resting place: with height 400 and progress 0.5, eased is 0.875
        // and 50 pixels stay hidden.
        var hidden = (int)Math.Round(target.Height * (1 - eased));
        return new LayoutRect(target.Left, target.Top - hidden, target.Width, target.Height);
    }

    /// <summary>
    /// Where the console rests, on the monitor it was told to appear on.
    /// </summary>
    public static LayoutRect Target(LayoutRect screen, DropDownConsoleSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var width = (int)Math.Round(screen.Width * (settings.WidthPercent / 100.0));
        var height = (int)Math.Round(screen.Height * (settings.HeightPercent / 100.0));
        // Keeps the console at least one pixel and never wider or taller than the screen, whatever
        // the percent in settings.
        width = Math.Clamp(width, 1, screen.Width);
        height = Math.Clamp(height, 1, screen.Height);

        // Centred horizontally and anchored to the top of the screen; only its vertical position
        // animates.
        return new LayoutRect(screen.Left + (screen.Width - width) / 2, screen.Top, width, height);
    }

    /// <summary>
    /// How far through the animation it is, from how long it has been
    /// running.
    /// </summary>
    /// <remarks>
    /// Hiding runs the same animation backwards rather than starting a
    /// second one.
    /// </remarks>
    public static double Progress(TimeSpan elapsed, DropDownConsoleSettings settings, bool opening)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A zero or negative duration makes the animation finish at once instead of dividing by
        // zero.
        var done = settings.AnimationMilliseconds <= 0
            ? 1.0
            : Math.Clamp(elapsed.TotalMilliseconds / settings.AnimationMilliseconds, 0, 1);
        // Closing returns 1 minus the done fraction, so progress runs from 1 back to 0 along the
        // same path.
        return opening ? done : 1 - done;
    }

    // Cubic ease-out: it starts at full speed and settles.
    private static double Ease(double progress) => 1 - Math.Pow(1 - progress, 3);
}
