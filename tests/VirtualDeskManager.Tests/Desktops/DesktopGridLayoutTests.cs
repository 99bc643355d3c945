/*
 * Tests DesktopGridLayout.Compute. It takes an area size, one list of window aspect ratios per
 * desktop, and optional pinned ratios, and returns rectangles: a pinned strip, one column per
 * desktop with a header, a body and cells, and an optional new-desktop column. The expected
 * numbers follow from 24 pixels of padding and fit a 16-pixel gap between parts.
 */
using VirtualDeskManager.Core.Desktops;
using Xunit;

namespace VirtualDeskManager.Tests.Desktops;

/// <summary>The desktop grid's geometry: pinned strip, one column per desktop, cells and thumbnails.</summary>
public sealed class DesktopGridLayoutTests
{
    /// <summary>
    /// The aspect ratio of a typical window.
    /// </summary>
    private const double Wide = 16.0 / 9;

    /// <summary>
    /// Builds one list per desktop, holding the given number of 16:9 windows.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<double>> Columns(params int[] windows) =>
        windows.Select(count => (IReadOnlyList<double>)Enumerable.Repeat(Wide, count).ToList()).ToList();

    [Fact]
    public void Desktops_share_the_width_with_edges_rounded_from_exact_offsets()
    {
        // 1048 x 648 less the 24 padding is a 1000 x 600 area at (24, 24).
        var layout = DesktopGridLayout.Compute(1048, 648, Columns(1, 1, 1));

        // With 16-pixel gaps the exact column width is (1000 − 32) / 3 ≈ 322.67. Column 1
        // therefore runs from 362.67 to 685.33, rounded to 363 and 685. The header is 44 tall, and
        // the body runs from 68 down to 624, which is 24 + 600.
        Assert.Equal(new LayoutRect(363, 24, 322, 44), layout.Columns[1].Header);
        Assert.Equal(new LayoutRect(363, 68, 322, 556), layout.Columns[1].Body);
        Assert.Equal(1024, layout.Columns[2].Body.Right);
        Assert.True(layout.PinnedStrip.IsEmpty);
        Assert.True(layout.NewDesktop.IsEmpty);
    }

    [Fact]
    public void Pinned_windows_get_a_strip_above_the_columns()
    {
        var layout = DesktopGridLayout.Compute(1048, 648, Columns(1, 2), pinned: [1.0]);

        // The strip spans the full 1000 width and is 132 tall. The columns start at 172, which is
        // 24 + 132 + 16.
        Assert.Equal(new LayoutRect(24, 24, 1000, 132), layout.PinnedStrip);
        Assert.Single(layout.PinnedCells);
        Assert.Equal(172, layout.Columns[0].Header.Top);
    }

    [Theory]
    [InlineData(3, true)]
    [InlineData(4, false)]
    public void The_new_desktop_column_is_reserved_only_while_every_desktop_keeps_its_width(int desktops, bool reserved)
    {
        // With 200 reserved and one 16 gap, the columns end at 808 and the new-desktop column
        // starts at 824. Four desktops would be too narrow with this reserve, so no column is
        // reserved.
        var options = new DesktopGridLayoutOptions { NewDesktopColumnWidth = 200 };

        var layout = DesktopGridLayout.Compute(1048, 648, Columns(Enumerable.Repeat(1, desktops).ToArray()), options: options);

        Assert.Equal(reserved ? new LayoutRect(824, 24, 200, 600) : default, layout.NewDesktop);
        Assert.Equal(reserved ? 808 : 1024, layout.Columns[^1].Body.Right);
    }

    [Theory]
    [InlineData(40, 600, 2)]
    [InlineData(1048, 648, 0)]
    public void No_area_or_no_desktops_lays_out_nothing(int width, int height, int desktops)
    {
        // Pinned windows are given but still get no cells when there are no columns.
        var layout = DesktopGridLayout.Compute(width, height, Columns(Enumerable.Repeat(1, desktops).ToArray()), pinned: [Wide]);

        Assert.Empty(layout.Columns);
        Assert.Empty(layout.PinnedCells);
    }

    [Fact]
    public void Each_thumbnail_rests_on_its_caption_inside_its_cell_with_the_close_button_above_it()
    {
        // A single column holding ratios from tall (0.5) to very wide (4.0).
        var layout = DesktopGridLayout.Compute(1048, 648, [[Wide, 0.5, 1.0, Wide, 4.0]]);
        var body = layout.Columns[0].Body;

        Assert.Equal(5, layout.Columns[0].Cells.Count);
        foreach (var cell in layout.Columns[0].Cells)
        {
            Assert.True(cell.Cell.Left >= body.Left && cell.Cell.Right <= body.Right && cell.Cell.Top >= body.Top && cell.Cell.Bottom <= body.Bottom);
            Assert.Equal(cell.Caption.Top, cell.Thumbnail.Bottom);
            Assert.True(cell.Thumbnail.Left >= cell.Cell.Left && cell.Thumbnail.Right <= cell.Cell.Right);
            // The close button's bottom-right corner sits on the thumbnail's top-right corner.
            Assert.Equal((cell.Thumbnail.Right, cell.Thumbnail.Top), (cell.Close.Right, cell.Close.Bottom));
            Assert.True(cell.Close.Top >= cell.Cell.Top);
        }
    }

    [Fact]
    public void A_thumbnail_too_small_to_read_is_not_shown()
    {
        // A height of 150 leaves room for the caption only, so the thumbnail and its close button
        // are empty.
        var layout = DesktopGridLayout.Compute(1048, 150, Columns(1));

        var cell = Assert.Single(layout.Columns[0].Cells);
        Assert.True(cell.Thumbnail.IsEmpty);
        Assert.True(cell.Close.IsEmpty);
        Assert.False(cell.Caption.IsEmpty);
    }
}
