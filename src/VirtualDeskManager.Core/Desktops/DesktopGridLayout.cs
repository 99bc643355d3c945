namespace VirtualDeskManager.Core.Desktops;

/// <summary>
/// Sizing parameters for <see cref="DesktopGridLayout"/>.
/// </summary>
public sealed class DesktopGridLayoutOptions
{
    public int NewDesktopColumnWidth { get; init; }
    public int Padding { get; init; } = 24;
    public int ColumnGap { get; init; } = 16;
    public int CellGap { get; init; } = 10;
    public int HeaderHeight { get; init; } = 44;
    public int CaptionHeight { get; init; } = 26;
    public int PinnedStripHeight { get; init; } = 132;
    public int MinimumThumbnailSide { get; init; } = 32;
    public int CloseButtonSide { get; init; } = 22;
}

public sealed record GridCellLayout(int Index, LayoutRect Cell, LayoutRect Thumbnail, LayoutRect Caption, LayoutRect Close);

public sealed record GridColumnLayout(int DesktopIndex, LayoutRect Header, LayoutRect Body, IReadOnlyList<GridCellLayout> Cells);

public sealed record DesktopGridLayoutResult(
    LayoutRect PinnedStrip,
    IReadOnlyList<GridCellLayout> PinnedCells,
    IReadOnlyList<GridColumnLayout> Columns,
    LayoutRect NewDesktop = default);

/// <summary>
/// Packs virtual desktops into the area a window client should display them in: pinned programs get
/// their own strip across the top and every real desktop becomes a column below. Each window is
/// sized at its aspect ratio with its caption under it, and the columns share the width left over
/// after the optional new-desktop column. Kept free of I/O so geometry can be checked without
/// rendering a window.
/// </summary>
public static class DesktopGridLayout
{
    /// <summary>
    /// Stands in for a ratio that is not a positive, finite number.
    /// </summary>
    private const double DefaultAspectRatio = 1.7777777777777777;

    public static DesktopGridLayoutResult Compute(
        int width,
        int height,
        IReadOnlyList<IReadOnlyList<double>> columns,
        IReadOnlyList<double>? pinned = null,
        DesktopGridLayoutOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(columns);

        options ??= new DesktopGridLayoutOptions();
        pinned ??= [];

        // Negative sizes are treated as zero before the padding is removed, so a window smaller
        // than twice the padding produces an empty area.
        var area = new LayoutRect(0, 0, Math.Max(0, width), Math.Max(0, height)).Deflate(options.Padding);
        if (area.IsEmpty || columns.Count == 0)
        {
            // With no usable area or no desktops, the result is entirely empty, including no
            // new-desktop column.
            return new DesktopGridLayoutResult(new LayoutRect(0, 0, 0, 0), [], [], default);
        }

        var pinnedStrip = new LayoutRect(0, 0, 0, 0);
        IReadOnlyList<GridCellLayout> pinnedCells = [];
        // The strip is added only if the area is more than twice its height, so the desktop
        // columns below always keep more height than the strip.
        if (pinned.Count > 0 && options.PinnedStripHeight > 0 && area.Height > options.PinnedStripHeight * 2)
        {
            pinnedStrip = new LayoutRect(area.Left, area.Top, area.Width, options.PinnedStripHeight);
            pinnedCells = Place(pinnedStrip, pinned, options);
            area = new LayoutRect(area.Left, pinnedStrip.Bottom + options.ColumnGap, area.Width, area.Height - pinnedStrip.Height - options.ColumnGap);
        }

        // Reserved before the columns share the remaining width, and only when every desktop
        // column still keeps at least that width.
        var newDesktop = new LayoutRect(0, 0, 0, 0);
        var newDesktopWidth = options.NewDesktopColumnWidth > 0 ? options.NewDesktopColumnWidth + options.ColumnGap : 0;
        // The new-desktop column is reserved only if every desktop column can still be at least
        // NewDesktopColumnWidth wide, with the gaps between them. For example, with an area 1000
        // wide, a NewDesktopColumnWidth of 200 and a gap of 16, the column reserves 216. The
        // remaining 784 is enough for three desktops (600 and two gaps, 632) but not for four
        // (848), so with four desktops no new-desktop column appears.
        if (newDesktopWidth > 0
            && area.Width - newDesktopWidth >= columns.Count * options.NewDesktopColumnWidth + (columns.Count - 1) * options.ColumnGap)
        {
            newDesktop = new LayoutRect(area.Right - options.NewDesktopColumnWidth, area.Top, options.NewDesktopColumnWidth, area.Height);
            area = new LayoutRect(area.Left, area.Top, area.Width - newDesktopWidth, area.Height);
        }

        var result = new List<GridColumnLayout>(columns.Count);
        var columnWidth = (area.Width - (double)options.ColumnGap * (columns.Count - 1)) / columns.Count;
        for (var index = 0; index < columns.Count; index++)
        {
            // Each edge is rounded from its own exact offset rather than by adding rounded widths,
            // so rounding errors do not build up across columns. For example, with a width of
            // 1000, a gap of 16 and 3 columns, each column is 322.67 wide, and the second column
            // runs from round(338.67)=339 to round(661.33)=661.
            var left = area.Left + (int)Math.Round(index * (columnWidth + options.ColumnGap));
            var right = area.Left + (int)Math.Round((index * (columnWidth + options.ColumnGap)) + columnWidth);

            var header = new LayoutRect(left, area.Top, right - left, options.HeaderHeight);
            var body = new LayoutRect(left, area.Top + options.HeaderHeight, right - left, area.Height - options.HeaderHeight);
            result.Add(new GridColumnLayout(index, header, body, Place(body, columns[index], options)));
        }

        return new DesktopGridLayoutResult(pinnedStrip, pinnedCells, result, newDesktop);
    }

    /// <summary>
    /// Picks how many cells share each row so that the smallest thumbnail gets the most area, gives
    /// every cell an equal width, sizes each row to its tallest cell and centers the rows vertically.
    /// </summary>
    private static IReadOnlyList<GridCellLayout> Place(LayoutRect area, IReadOnlyList<double> ratios, DesktopGridLayoutOptions options)
    {
        if (ratios.Count == 0 || area.IsEmpty)
        {
            return [];
        }

        var columns = 1;
        // Starting below zero means the first usable candidate wins even if its smallest thumbnail
        // has zero area. If no candidate is usable, the layout falls back to a single column.
        var bestArea = -1.0;
        for (var candidate = 1; candidate <= ratios.Count; candidate++)
        {
            var rows = (int)Math.Ceiling((double)ratios.Count / candidate);
            var gridWidth = (area.Width - (options.CellGap * (candidate - 1))) / candidate;
            var gridHeight = (area.Height - (options.CellGap * (rows - 1))) / rows;
            // A candidate is skipped when its cells are too narrow, or not taller than a caption,
            // to leave any room for a thumbnail.
            if (gridWidth <= 0 || gridHeight <= options.CaptionHeight)
            {
                continue;
            }

            // A candidate is scored by the area of its smallest thumbnail.
            var smallest = double.MaxValue;
            foreach (var ratio in ratios)
            {
                var fit = Fit(new LayoutRect(0, 0, gridWidth, gridHeight - options.CaptionHeight), ratio);
                smallest = Math.Min(smallest, (double)fit.Width * fit.Height);
            }

            // A strict comparison keeps the candidate with fewer columns when two candidates score
            // the same.
            if (smallest > bestArea)
            {
                bestArea = smallest;
                columns = candidate;
            }
        }

        var cellWidth = (area.Width - ((double)options.CellGap * (columns - 1))) / columns;
        var rowCount = (int)Math.Ceiling((double)ratios.Count / columns);
        var cellHeight = (area.Height - options.CellGap * (rowCount - 1)) / rowCount;

        var fits = new int[ratios.Count];
        for (var index = 0; index < ratios.Count; index++)
        {
            // Only the height is kept here, because it is all the row-height step needs.
            fits[index] = Fit(new LayoutRect(0, 0, (int)Math.Round(cellWidth), cellHeight - options.CaptionHeight), ratios[index]).Height;
        }

        var bandHeights = new int[rowCount];
        for (var index = 0; index < ratios.Count; index++)
        {
            var row = index / columns;
            // Each row is as tall as its tallest thumbnail plus the caption, so shorter windows in
            // the same row do not set the row's height.
            bandHeights[row] = Math.Max(bandHeights[row], fits[index] + options.CaptionHeight);
        }

        var total = bandHeights.Sum() + options.CellGap * (rowCount - 1);
        // A window taller than the cells share leaves the surplus above and below rather than
        // stretching every cell to fill it and changing their proportions.
        var y0 = area.Top + Math.Max(0, (area.Height - total) / 2);

        var result = new List<GridCellLayout>(ratios.Count);
        for (var index = 0; index < ratios.Count; index++)
        {
            var column = index % columns;
            var row = index / columns;
            var x = area.Left + (int)Math.Round(column * (cellWidth + options.CellGap));
            var y = y0;
            for (var above = 0; above < row; above++)
            {
                y += bandHeights[above] + options.CellGap;
            }

            var cell = new LayoutRect(x, y, (int)Math.Round(cellWidth), bandHeights[row]);
            var caption = new LayoutRect(cell.Left, cell.Bottom - options.CaptionHeight, cell.Width, options.CaptionHeight);
            // The close button's height is taken out of the available space, so the button can sit
            // above the thumbnail and still stay inside the cell.
            var thumbnail = BottomAligned(cell, caption, cell.Height - options.CaptionHeight - options.CloseButtonSide, ratios[index]);
            // Below a readable size the thumbnail is not shown at all rather than rendered as a few
            // unreadable pixels; the cell still carries its caption.
            if (thumbnail.Width < options.MinimumThumbnailSide || thumbnail.Height < options.MinimumThumbnailSide)
            {
                // The position is kept when the size is zeroed, so the empty close rectangle is
                // still anchored inside the cell.
                thumbnail = new LayoutRect(thumbnail.Left, thumbnail.Top, 0, 0);
            }

            var close = thumbnail.IsEmpty
                ? new LayoutRect(thumbnail.Left, thumbnail.Top, 0, 0)
                : new LayoutRect(thumbnail.Right - options.CloseButtonSide, thumbnail.Top - options.CloseButtonSide, options.CloseButtonSide, options.CloseButtonSide);
            result.Add(new GridCellLayout(index, cell, thumbnail, caption, close));
        }

        return result;
    }

    /// <summary>
    /// Puts the thumbnail on the bottom edge of the space above its caption rather than centering
    /// it, so it always sits directly on its caption whatever its height.
    /// </summary>
    private static LayoutRect BottomAligned(LayoutRect cell, LayoutRect caption, int available, double ratio)
    {
        var fit = Fit(new LayoutRect(cell.Left, cell.Top, cell.Width, Math.Max(0, available)), ratio);
        // The horizontal centering from Fit is kept, and only the vertical position moves so the
        // thumbnail rests on the caption's top edge.
        return new LayoutRect(fit.Left, caption.Top - fit.Height, fit.Width, fit.Height);
    }

    /// <summary>
    /// Largest rectangle of the given width/height ratio that fits in <paramref name="slot"/>,
    /// centered within it, so thumbnails keep their proportions.
    /// </summary>
    public static LayoutRect Fit(LayoutRect slot, double ratio)
    {
        if (slot.IsEmpty)
        {
            return new LayoutRect(slot.Left, slot.Top, 0, 0);
        }

        if (double.IsNaN(ratio) || double.IsInfinity(ratio) || ratio <= 0)
        {
            ratio = DefaultAspectRatio;
        }

        var width = slot.Width;
        // The fit first fills the slot's width and falls back to its height. For example, in a
        // 400×200 slot with a 16:9 ratio, the height would be 225, which is too tall. The height
        // becomes 200 and the width 356, which centers the rectangle 22 pixels in from the left.
        var height = (int)Math.Round(width / ratio);
        if (height > slot.Height)
        {
            height = slot.Height;
            width = (int)Math.Round(height * ratio);
        }

        // Rounding height × ratio can go one pixel past the slot, so both sides are clamped back
        // inside it.
        width = Math.Clamp(width, 0, slot.Width);
        height = Math.Clamp(height, 0, slot.Height);

        return new LayoutRect(
            slot.Left + ((slot.Width - width) / 2),
            slot.Top + ((slot.Height - height) / 2),
            width,
            height);
    }
}
