namespace VirtualDeskManager.Core.Zones;

using VirtualDeskManager.Core.Models;

/// <summary>
/// Splits a monitor's working area into the zones of a template, numbered from the top left.
/// </summary>
public static class ZoneLayout
{
    /// <summary>
    /// The zones, with <paramref name="gap"/> pixels between neighbours and none at the monitor's
    /// edges. A count below one counts as one.
    /// </summary>
    public static IReadOnlyList<WindowBounds> Compute(WindowBounds workingArea, ZoneTemplate template, int count, int gap)
    {
        count = Math.Max(1, count);
        gap = Math.Max(0, gap);
        var zones = new List<WindowBounds>();
        switch (template)
        {
            case ZoneTemplate.Columns:
                foreach (var (x, width) in Split(workingArea.X, workingArea.Width, count, gap))
                    zones.Add(new WindowBounds(x, workingArea.Y, width, workingArea.Height));
                break;

            case ZoneTemplate.Rows:
                foreach (var (y, height) in Split(workingArea.Y, workingArea.Height, count, gap))
                    zones.Add(new WindowBounds(workingArea.X, y, workingArea.Width, height));
                break;

            case ZoneTemplate.Grid:
                // As square as it gets: 4 is 2 by 2, 5 is 3 over 2; the last row shares its width
                // among what is left.
                var columns = (int)Math.Ceiling(Math.Sqrt(count));
                var rows = (int)Math.Ceiling(count / (double)columns);
                var remaining = count;
                foreach (var (y, height) in Split(workingArea.Y, workingArea.Height, rows, gap))
                {
                    foreach (var (x, width) in Split(workingArea.X, workingArea.Width, Math.Min(columns, remaining), gap))
                        zones.Add(new WindowBounds(x, y, width, height));
                    remaining -= columns;
                }
                break;

            case ZoneTemplate.PriorityLeft:
            case ZoneTemplate.PriorityRight:
                if (count == 1)
                {
                    zones.Add(workingArea);
                    break;
                }

                // The main zone takes two thirds; the others are stacked in the remaining third.
                var main = (workingArea.Width - gap) * 2 / 3;
                var side = workingArea.Width - gap - main;
                var onLeft = template == ZoneTemplate.PriorityLeft;
                var mainX = onLeft ? workingArea.X : workingArea.X + side + gap;
                var sideX = onLeft ? workingArea.X + main + gap : workingArea.X;
                zones.Add(new WindowBounds(mainX, workingArea.Y, main, workingArea.Height));
                foreach (var (y, height) in Split(workingArea.Y, workingArea.Height, count - 1, gap))
                    zones.Add(new WindowBounds(sideX, y, side, height));
                break;
        }

        return zones;
    }

    /// <summary>How many zones <see cref="Compute"/> gives for a template and count.</summary>
    public static int CountFor(ZoneTemplate template, int count) =>
        template == ZoneTemplate.None ? 0 : Math.Max(1, count);

    /// <summary>The index of the zone holding the point (right and bottom edges excluded), or -1.</summary>
    public static int ZoneUnder(IReadOnlyList<WindowBounds> zones, int x, int y)
    {
        for (var i = 0; i < zones.Count; i++)
        {
            var zone = zones[i];
            if (x >= zone.X && x < zone.X + zone.Width && y >= zone.Y && y < zone.Y + zone.Height)
                return i;
        }

        return -1;
    }

    // Cuts a length into parts with a gap between each; rounding leftovers go to the later parts,
    // so the parts always end exactly at start + length.
    private static IEnumerable<(int Start, int Length)> Split(int start, int length, int parts, int gap)
    {
        var usable = length - gap * (parts - 1);
        for (var i = 0; i < parts; i++)
        {
            var from = usable * i / parts;
            var to = usable * (i + 1) / parts;
            yield return (start + from + gap * i, to - from);
        }
    }
}
