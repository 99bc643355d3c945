/*
 * Checks the taskbar badge through two static entry points. TaskbarBadgePolicy.For turns the
 * desktops a window is on, its pinned flag, the current desktop and TaskbarBadgeSettings into
 * badge text. TaskbarBadgeLayout sizes the badge from a button's height and places it in a chosen
 * corner of the button's rectangle.
 */
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Taskbar;
using Xunit;

namespace VirtualDeskManager.Tests.Taskbar;

/// <summary>What a taskbar button's badge reads and where on the button it goes.</summary>
public sealed class TaskbarBadgeTests
{
    /// <summary>
    /// Expected text per case: pinned reads "∞", no desktops reads "", repeated 3 with a 0 reads
    /// "3", two different desktops read "…", and 12 reads "+". Desktop 1 while on desktop 1 is
    /// blank only when HideWhenCurrent is on.
    /// </summary>
    [Theory]
    [InlineData(new[] { 2 }, true, 2, true, "∞")]
    [InlineData(new int[0], false, 1, true, "")]
    [InlineData(new[] { 3, 3, 0 }, false, 1, true, "3")]
    [InlineData(new[] { 2, 1 }, false, 1, true, "…")]
    [InlineData(new[] { 1 }, false, 1, true, "")]
    [InlineData(new[] { 1 }, false, 1, false, "1")]
    [InlineData(new[] { 12 }, false, 1, true, "+")]
    public void The_badge_reads_the_desktop_it_is_on(int[] desktops, bool pinned, int current, bool hideWhenCurrent, string text)
    {
        var badge = TaskbarBadgePolicy.For(desktops, pinned, current, new TaskbarBadgeSettings { HideWhenCurrent = hideWhenCurrent });

        Assert.Equal(text, badge.Text);
        // ShouldShow is tied to non-empty text, so an empty badge is never reported as visible.
        Assert.Equal(text.Length > 0, badge.ShouldShow);
    }

    /// <summary>
    /// For a 40 pixel button, 100 percent gives 15 and 200 percent gives 28. At 10 percent the
    /// result is still 10, well above a tenth of the button.
    /// </summary>
    [Theory]
    [InlineData(40, 100, 15)]
    [InlineData(40, 200, 28)]
    [InlineData(40, 10, 10)]
    public void The_size_follows_the_button_within_its_floor_and_cap(int buttonHeight, int percent, int size)
    {
        Assert.Equal(size, TaskbarBadgeLayout.ComputeSize(buttonHeight, percent));
    }

    /// <summary>
    /// The button is 48x40 at x=100 and the badge is 15. Left gives 100+2=102 and right gives
    /// 100+48-15-2=131. Top gives 2 and bottom gives 40-15-2=23, so there is a 2 pixel margin on
    /// each side.
    /// </summary>
    [Theory]
    [InlineData(BadgeCorner.TopLeft, 102, 2)]
    [InlineData(BadgeCorner.TopRight, 131, 2)]
    [InlineData(BadgeCorner.BottomLeft, 102, 23)]
    [InlineData(BadgeCorner.BottomRight, 131, 23)]
    public void The_badge_sits_in_its_corner_inside_a_margin(BadgeCorner corner, int x, int y)
    {
        var placed = TaskbarBadgeLayout.Place(new WindowBounds(100, 0, 48, 40), new TaskbarBadgeSettings { Corner = corner });

        Assert.Equal(new WindowBounds(x, y, 15, 15), placed);
    }

    [Fact]
    public void The_badge_never_outgrows_a_small_button()
    {
        var placed = TaskbarBadgeLayout.Place(new WindowBounds(0, 0, 8, 40), new TaskbarBadgeSettings { Corner = BadgeCorner.BottomRight, SizePercent = 200 });

        // At 200 percent the badge is clamped to the 8 pixel width. It then sits at x=0,
        // y=40-8=32, with no margin left over.
        Assert.Equal(new WindowBounds(0, 32, 8, 8), placed);
    }
}
