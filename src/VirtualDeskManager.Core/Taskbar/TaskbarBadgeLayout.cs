using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Taskbar;

/// <summary>
/// Where the badge goes, as pure geometry over a button's rectangle - because the taskbar's
/// own layout is the awkward part, and getting it right deserves tests rather than a corner
/// checked by eye.
/// </summary>
public static class TaskbarBadgeLayout
{
    /// <summary>Square badges. A fixed floor and cap keep the digit readable at any taskbar scale.</summary>
    public const int MinimumSize = 10;
    public const int MaximumSize = 28;
    private const int Margin = 2;

    public static int ComputeSize(int buttonHeight, int sizePercent)
    {
        // A proportion of the *button*, not a pixel count.
        var proportional = (int)Math.Round(buttonHeight * 0.38);
        proportional = Math.Clamp(proportional, MinimumSize, MaximumSize);

        // The user percentage is held to 50..200 before scaling, then the result is clamped again;
        // 15 at 200% gives 30, capped to 28.
        return Math.Clamp((int)Math.Round(proportional * (Math.Clamp(sizePercent, 50, 200) / 100d)),
                          MinimumSize, MaximumSize);
    }

    public static WindowBounds Place(WindowBounds button, TaskbarBadgeSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var size = ComputeSize(button.Height, settings.SizePercent);

        // Never larger than the button it decorates: the badge must not read as a separate
        // control hovering next to it.
        size = Math.Min(size, Math.Min(button.Width, button.Height));

        // The margin shrinks when the badge nearly fills the button: a 20 px button with a 17 px
        // badge gets (20-17)/2 = 1, not 2.
        var margin = Math.Max(0, Math.Min(Margin, (Math.Min(button.Width, button.Height) - size) / 2));

        var onRight = settings.Corner is BadgeCorner.TopRight or BadgeCorner.BottomRight;
        var onBottom = settings.Corner is BadgeCorner.BottomLeft or BadgeCorner.BottomRight;

        var left = onRight ? button.Right - size - margin : button.X + margin;
        var top = onBottom ? button.Bottom - size - margin : button.Y + margin;

        // Clamped inside the button even after the min() above.
        left = Math.Clamp(left, button.X, Math.Max(button.X, button.Right - size));
        top = Math.Clamp(top, button.Y, Math.Max(button.Y, button.Bottom - size));

        return new WindowBounds(left, top, size, size);
    }
}
