/*
 * Tests zone layout and window edges. ZoneLayout.Compute splits a working area by template, zone
 * count and gap, and ZoneUnder finds the zone index at a point. WindowEdgeKeeper squares corners
 * and hides borders through a FakeWindowManager, then restores each window's earlier state.
 */
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Zones;
using VirtualDeskManager.Tests.Fakes;
using Xunit;

namespace VirtualDeskManager.Tests.Zones;

/// <summary>Zone templates, the zone under the cursor, flush edges and the invisible window frame.</summary>
public sealed class ZoneTests
{
    private static readonly WindowBounds Area = new(100, 50, 1200, 900);

    /// <summary>
    /// Zones are written relative to Area's origin, so expected strings leave out its 100,50
    /// offset.
    /// </summary>
    private static string Text(IEnumerable<WindowBounds> zones) =>
        string.Join(";", zones.Select(z => $"{z.X - Area.X},{z.Y - Area.Y},{z.Width},{z.Height}"));

    /// <summary>
    /// With Columns, 3 zones and a gap of 10, the width is 1200-2*10=1180, split as 393, 393, 394.
    /// Count 0 still gives one full zone, and a negative gap behaves as zero. Grid 5 puts 3 zones
    /// over 2. PriorityRight with gap 12 splits 1188 into 792 and 396 and lists the main right zone
    /// first.
    /// </summary>
    [Theory]
    [InlineData(ZoneTemplate.Columns, 3, 10, "0,0,393,900;403,0,393,900;806,0,394,900")]
    [InlineData(ZoneTemplate.Columns, 0, 0, "0,0,1200,900")]
    [InlineData(ZoneTemplate.Rows, 2, -5, "0,0,1200,450;0,450,1200,450")]
    [InlineData(ZoneTemplate.Grid, 4, 0, "0,0,600,450;600,0,600,450;0,450,600,450;600,450,600,450")]
    [InlineData(ZoneTemplate.Grid, 5, 0, "0,0,400,450;400,0,400,450;800,0,400,450;0,450,600,450;600,450,600,450")]
    [InlineData(ZoneTemplate.PriorityLeft, 3, 0, "0,0,800,900;800,0,400,450;800,450,400,450")]
    [InlineData(ZoneTemplate.PriorityRight, 2, 12, "408,0,792,900;0,0,396,900")]
    [InlineData(ZoneTemplate.PriorityLeft, 1, 0, "0,0,1200,900")]
    [InlineData(ZoneTemplate.None, 3, 0, "")]
    public void Each_template_splits_the_working_area(ZoneTemplate template, int count, int gap, string expected)
    {
        var zones = ZoneLayout.Compute(Area, template, count, gap);

        Assert.Equal(expected, Text(zones));
        // CountFor must agree with the number of zones Compute returns.
        Assert.Equal(ZoneLayout.CountFor(template, count), zones.Count);
    }

    [Theory]
    [InlineData(503, 949, 1)]
    [InlineData(1300, 50, -1)]  // right edge excluded
    public void The_zone_under_a_point(int x, int y, int zone)
    {
        // Point 503,949 lies 403 into the area, in the second column at index 1. Point 1300 equals
        // 100+1200, which is past the last column, so the result is -1.
        Assert.Equal(zone, ZoneLayout.ZoneUnder(ZoneLayout.Compute(Area, ZoneTemplate.Columns, 3, 10), x, y));
    }

    [Fact]
    public void Flush_edges_are_put_back_as_each_window_had_them()
    {
        var windows = new FakeWindowManager();
        windows.Add(1);
        windows.Add(2);
        windows.Add(3);
        windows.CornerPreferences[1] = 2;
        var keeper = new WindowEdgeKeeper(windows);

        // Window 1's corner preference is changed to 1 between two MakeFlush calls. The restore
        // still writes back 2, so only the first captured state counts.
        keeper.MakeFlush(1);
        windows.CornerPreferences[1] = 1;
        keeper.MakeFlush(1);
        keeper.MakeFlush(2);
        keeper.MakeFlush(3);
        // Flushing a window squares its corners first and then hides its border.
        Assert.Equal(new[] { "SetSquareCorners(1,True)", "SetBorderVisible(1,False)" }, windows.Calls.Take(2));

        windows.Windows.Remove(3);
        windows.Calls.Clear();
        // Window 3 was removed, so it gets no restore calls. The second RestoreAll adds nothing,
        // so restored windows are forgotten.
        keeper.RestoreAll();
        keeper.RestoreAll();

        Assert.Equal(new[] { "SetCornerPreference(1,2)", "SetBorderVisible(1,True)", "SetSquareCorners(2,False)", "SetBorderVisible(2,True)" }, windows.Calls);
    }
}
