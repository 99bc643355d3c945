namespace VirtualDeskManager.Core.Models;

/// <summary>
/// A rectangle in desktop coordinates: where a window sits on a monitor.
/// </summary>
/// <remarks>
/// <para>
/// This describes <i>where</i> a window is, never which desktop it belongs
/// to. A window on a virtual desktop that is not currently shown still has
/// ordinary bounds on its monitor; conflating the two concepts is the
/// classic mistake when restoring windows.
/// </para>
/// <para>
/// The rectangle uses <b>Windows coordinates</b>: origin at the top-left of
/// the primary monitor, positive x to the right, positive y <i>downward</i>.
/// A monitor placed above or to the left of the primary has negative
/// coordinates.
/// </para>
/// <para>
/// It is a value type. Bounds are copied and compared by value, and never
/// hold a Win32 handle.
/// </para>
/// </remarks>
public readonly record struct WindowBounds : IEquatable<WindowBounds>
{
    /// <summary>An empty rectangle, used for a window whose bounds could not be read.</summary>
    public static readonly WindowBounds Empty = new WindowBounds(0, 0, 0, 0);

    /// <param name="X">Left edge, desktop x.</param>
    /// <param name="Y">Top edge, desktop y (grows downward).</param>
    /// <param name="Width">Size in pixels.</param>
    /// <param name="Height">Size in pixels.</param>
    public WindowBounds(int X, int Y, int Width, int Height)
    {
        // The constructor stores values as given: a negative or zero width or height is kept, and
        // IsEmpty is what reports it.
        this.X = X;
        this.Y = Y;
        this.Width = Width;
        this.Height = Height;
    }

    /// <summary>Left edge, in desktop coordinates.</summary>
    public int X { get; init; }

    /// <summary>Top edge, in desktop coordinates (grows downward).</summary>
    public int Y { get; init; }

    /// <summary>Width in pixels.</summary>
    public int Width { get; init; }

    /// <summary>Height in pixels.</summary>
    public int Height { get; init; }

    /// <summary>Right edge: <c>X + Width</c>.</summary>
    public int Right => X + Width;

    /// <summary>Bottom edge: <c>Y + Height</c>.</summary>
    public int Bottom => Y + Height;

    /// <summary>True when the rectangle has no area, so it cannot be shown.</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>Human-readable form, e.g. <c>1920x1080@1920,0</c>.</summary>
    public override string ToString() => $"{Width}x{Height}@{X},{Y}";

    /// <summary>Split the rectangle into its four components.</summary>
    public void Deconstruct(out int X, out int Y, out int Width, out int Height)
    {
        // Same order as the constructor, so positional deconstruction (var (x, y, w, h) = bounds)
        // lines up with new WindowBounds(x, y, w, h).
        X = this.X;
        Y = this.Y;
        Width = this.Width;
        Height = this.Height;
    }
}
