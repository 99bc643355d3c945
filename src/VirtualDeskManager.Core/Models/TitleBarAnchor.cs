namespace VirtualDeskManager.Core.Models;

/// <summary>Placement of the anchor button in a window's title bar.</summary>
public readonly record struct TitleBarAnchor(nint Handle, int X, int Y, int Size, bool IsTopMost)
{
    /// <summary>Compact diagnostic representation.</summary>
    public override string ToString() => $"0x{Handle:X} {Size}px @{X},{Y}";
}

/// <summary>Pure geometry for the title-bar anchor size and position.</summary>
public static class TitleBarLayout
{
    private const int MinimumSize = 10;
    private const int MaximumSize = 64;
    private const int MinimumCaptionHeight = 18;
    private const int MinimumCaptionWidth = 220;
    private const double FallbackCaptionButtonsRatio = 6.3;

    /// <summary>Calculates placement for the anchor.</summary>
    /// <param name="extraOffset">Positive or negative extra offset in pixels added between the native caption buttons and the anchor.</param>
    /// <param name="captionButtonsWidth">Actual native caption button cluster width. Falls back to an approximation when absent.</param>
    public static TitleBarAnchor? Compute(nint handle, WindowBounds titleBar, bool isTopMost, int extraOffset = 0, int? captionButtonsWidth = null, int sizePercent = 100)
    {
        // The result is null for a zero handle or a caption under 18 px high or 220 px wide.
        if (handle == 0 || titleBar.Height < MinimumCaptionHeight || titleBar.Width < MinimumCaptionWidth) return null;

        var size = ComputeButtonSize(titleBar.Height, sizePercent);
        var margin = ComputeMargin(size);
        // The pattern treats null, zero and negative widths as absent. For example, the fallback
        // for a 30 px caption is round(30 × 6.3) = 189.
        var nativeWidth = captionButtonsWidth is > 0 ? captionButtonsWidth.Value : (int)Math.Round(titleBar.Height * FallbackCaptionButtonsRatio);
        // The anchor sits left of the native buttons; a positive extraOffset moves it further
        // left.
        var x = titleBar.Right - nativeWidth - extraOffset - size - margin;
        var y = titleBar.Y + (titleBar.Height - size) / 2;
        // The result is null when less than one button width would remain before the bar's left
        // edge.
        if (x < titleBar.X + size) return null;

        return new TitleBarAnchor(handle, x, y, size, isTopMost);
    }

    /// <summary>Icon size: 62% of caption height, scaled and clamped to fit the caption.</summary>
    public static int ComputeButtonSize(int captionHeight, int sizePercent = 100)
    {
        // For example, caption 30 gives round(18.6) = 19, within 12..40. At 150% that is
        // round(28.5) = 28, because Math.Round rounds halves to even.
        var preferred = (int)Math.Round(Math.Clamp((int)Math.Round(captionHeight * 0.62), 12, 40) * (Math.Clamp(sizePercent, 50, 200) / 100.0));
        // The upper bound keeps the icon at least 2 px shorter than the caption, though never
        // below 10.
        var height = Math.Max(MinimumSize, captionHeight - 2);
        return Math.Clamp(preferred, MinimumSize, Math.Min(MaximumSize, height));
    }

    /// <summary>Right-side safety margin next to the anchor.</summary>
    public static int ComputeMargin(int buttonSize) => Math.Max(2, buttonSize / 4);

    /// <summary>Free horizontal band required for the anchor and its margins.</summary>
    public static int ComputeRequiredFreeWidth(int captionHeight, int sizePercent = 100)
    {
        var size = ComputeButtonSize(captionHeight, sizePercent);
        // A margin is reserved on both sides of the button.
        return size + ComputeMargin(size) * 2;
    }
}
