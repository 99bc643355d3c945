/*
 * Tests the static DropDownConsoleLayout geometry on a 1920 × 1000 screen, and
 * DropDownConsoleSettings.Normalise. Target is the resting rectangle sized by the width and height
 * percentages. At places the console along its slide for a progress value, and Progress turns
 * elapsed time into that value. Resize turns a drag into new percentages. PinTab and ResizeGrips
 * place the small controls around the console.
 */
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Desktops;
using Xunit;

namespace VirtualDeskManager.Tests.Desktops;

/// <summary>The drop-down console's resting place, slide, pin tab, resize grips and resize.</summary>
public sealed class DropDownConsoleLayoutTests
{
    private static readonly LayoutRect Screen = new(0, 0, 1920, 1000);

    private static DropDownConsoleSettings Settings(int width = 50, int height = 40, int milliseconds = 150) =>
        new() { WidthPercent = width, HeightPercent = height, AnimationMilliseconds = milliseconds };

    [Fact]
    public void The_console_rests_centred_at_the_top_of_its_monitor()
    {
        // 50% of 1920 is 960, centred at (1920 − 960) / 2 = 480. 40% of 1000 is 400, and the top
        // sits at the screen's top.
        Assert.Equal(new LayoutRect(480, 0, 960, 400), DropDownConsoleLayout.Target(Screen, Settings()));
        // A monitor at x 1920 and y −50 shifts the same rectangle to left 2400 and top −50.
        Assert.Equal(new LayoutRect(2400, -50, 960, 400), DropDownConsoleLayout.Target(new LayoutRect(1920, -50, 1920, 1000), Settings()));
        // 500% is clamped to the whole screen.
        Assert.Equal(new LayoutRect(0, 0, 1920, 1000), DropDownConsoleLayout.Target(Screen, Settings(500, 500)));
    }

    [Theory]
    [InlineData(0.5, -50)]
    [InlineData(7.0, 0)]
    [InlineData(double.NaN, 0)]
    public void It_slides_down_from_above_the_screen(double progress, int top)
    {
        Assert.Equal(new LayoutRect(480, top, 960, 400), DropDownConsoleLayout.At(Screen, Settings(), progress));
    }

    [Theory]
    [InlineData(75, 150, true, 0.5)]
    [InlineData(300, 150, false, 0.0)]
    [InlineData(0, 0, true, 1.0)]
    public void Progress_runs_forwards_to_open_and_backwards_to_hide(int elapsed, int duration, bool opening, double expected)
    {
        Assert.Equal(expected, DropDownConsoleLayout.Progress(TimeSpan.FromMilliseconds(elapsed), Settings(milliseconds: duration), opening));
    }

    [Theory]
    [InlineData(ConsoleResizeEdge.Right, 48, 0, 55, 40)]
    [InlineData(ConsoleResizeEdge.Left, 48, 0, 45, 40)]
    [InlineData(ConsoleResizeEdge.Bottom, 500, 100, 50, 50)]
    [InlineData(ConsoleResizeEdge.BottomRight, 96, 100, 60, 50)]
    [InlineData(ConsoleResizeEdge.BottomLeft, 2000, 2000, 10, 100)]
    public void A_drag_resizes_in_percent_both_sides_at_once(ConsoleResizeEdge edge, int dx, int dy, int width, int height)
    {
        var start = DropDownConsoleLayout.Target(Screen, Settings());

        Assert.Equal((width, height), DropDownConsoleLayout.Resize(Screen, start, edge, dx, dy));
    }

    [Fact]
    public void A_screen_without_size_resizes_to_full()
    {
        // With no screen size, no percentage can be computed, and the result is full width and
        // full height.
        Assert.Equal((100, 100), DropDownConsoleLayout.Resize(new LayoutRect(0, 0, 0, 0), new LayoutRect(0, 0, 10, 10), ConsoleResizeEdge.Right, 5, 5));
    }

    [Theory]
    [InlineData(100, 300, 400, 20, 360, 400)]
    [InlineData(100, 300, 990, 20, 360, 970)]   // the screen ends: the tab moves onto the console
    [InlineData(100, 30, 400, 20, 100, 400)]    // never left of the console
    [InlineData(100, 300, 400, 0, 398, 400)]
    public void The_pin_tab_hangs_under_the_right_end(int left, int width, int height, int size, int tabLeft, int tabTop)
    {
        var tab = DropDownConsoleLayout.PinTab(new LayoutRect(left, 0, width, height), Screen, size);

        Assert.Equal(new LayoutRect(tabLeft, tabTop, Math.Max(1, size), Math.Max(1, size)), tab);
    }

    [Theory]
    [InlineData(100, 1000, 400)]
    [InlineData(0, 1920, 1000)]
    public void Resize_grips_stay_on_screen_and_never_overlap(int left, int width, int height)
    {
        // Five grips, one for each resize edge, 4 px thick. The second row's console fills the
        // screen, so the grips must stay inside it.
        var grips = DropDownConsoleLayout.ResizeGrips(new LayoutRect(left, 0, width, height), Screen, 4).Values.ToList();

        Assert.Equal(5, grips.Count);
        Assert.All(grips, g => Assert.True(g.Left >= Screen.Left && g.Right <= Screen.Right && g.Bottom <= Screen.Bottom));
        // Two rectangles overlap when they overlap both horizontally and vertically.
        for (var i = 0; i < grips.Count; i++)
            for (var j = i + 1; j < grips.Count; j++)
                Assert.False(grips[i].Left < grips[j].Right && grips[j].Left < grips[i].Right
                    && grips[i].Top < grips[j].Bottom && grips[j].Top < grips[i].Bottom, $"{grips[i]} overlaps {grips[j]}");
    }

    [Fact]
    public void Settings_normalise_into_range_and_give_the_alpha()
    {
        var settings = new DropDownConsoleSettings { WidthPercent = 0, HeightPercent = 300, OpacityPercent = 5, AnimationMilliseconds = -1, CustomCommand = null! };

        settings.Normalise();

        // Width rises to the 10 minimum, height falls to the 100 maximum, opacity rises to 10, the
        // animation time rises to 0, and a null command becomes "".
        Assert.Equal((10, 100, 10, 0, ""), (settings.WidthPercent, settings.HeightPercent, settings.OpacityPercent, settings.AnimationMilliseconds, settings.CustomCommand));
        // Alpha scales the opacity percentage onto 0–255: 10% of 255 is 25.5, which becomes 25.
        Assert.Equal(25, settings.Alpha);
        Assert.Equal(242, new DropDownConsoleSettings().Alpha);
    }
}
