namespace VirtualDeskManager.Core.Configuration;

using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Zones;

/// <summary>
/// The zones used on one monitor.
/// </summary>
public sealed class MonitorZoneSettings
{
    /// <summary>The number of the monitor in display order, not Windows' internal monitor number.</summary>
    public int Monitor { get; set; } = 1;

    /// <summary>
    /// Between 1 and 9 after Normalise; the template decides how many zones this actually yields.
    /// </summary>
    public int Count { get; set; } = 3;
    public ZoneTemplate Template { get; set; }
    public int Gap { get; set; }

    /// <summary>How the zones are laid out, taking the gap between them into account.</summary>
    public IReadOnlyList<WindowBounds> Compute(WindowBounds workingArea) => ZoneLayout.Compute(workingArea, Template, Count, Gap);

    public void Normalise()
    {
        // Monitor numbers start at 1, so zero or negative values are moved to the first monitor.
        Monitor = Math.Max(1, Monitor);
        Count   = Math.Clamp(Count, 1, 9);
        Gap     = Math.Clamp(Gap, 0, 40);
    }
}

/// <summary>
/// Rectangular zones on each monitor, which a moved window snaps to.
/// </summary>
public sealed class ZoneSettings
{
    /// <summary>Snap windows to zones as they are dragged. Off by default.</summary>
    public bool Enabled { get; set; } = false;

    public bool SnapWhileDragging { get; set; } = true;

    /// <summary>Snap to a zone on the other monitor across from the one being dragged, so moving a window to the
    /// far edge of a monitor is not about pixel-perfect positioning.</summary>
    public bool SeamlessEdges { get; set; } = true;

    /// <summary>
    /// Whether the zone hotkeys have been added to hotkeys.json. Not the same as whether they are there now:
    /// a fresh installation starts without them, but the update that brought them in added them to the existing one.
    /// </summary>
    public bool HotkeysAdded { get; set; }

    /// <summary>One entry per monitor, in display order.</summary>
    public List<MonitorZoneSettings> Monitors { get; set; } = [];

    /// <summary>
    /// Never returns null: an unknown monitor gets a default entry, which is added to Monitors and
    /// so saved with the settings.
    /// </summary>
    public MonitorZoneSettings For(int monitor)
    {
        var settings = Monitors.FirstOrDefault(one => one.Monitor == monitor);
        if (settings is not null)
        {
            return settings;
        }
        // The new entry is added unnormalised, so a monitor number below 1 stays as given until
        // Normalise runs.
        settings = new MonitorZoneSettings { Monitor = monitor };
        Monitors.Add(settings);
        return settings;
    }

    /// <summary>The largest number of zones on any one monitor, which is what the hotkeys are set up for.</summary>
    public int MaximumZoneCount => Monitors.Count == 0 ? 0 : Monitors.Max(monitor => ZoneLayout.CountFor(monitor.Template, monitor.Count));

    public void Normalise()
    {
        // Each entry is normalised before grouping so that, for example, monitors 0 and 1 both
        // become 1 and are merged.
        foreach (var monitor in Monitors)
        {
            monitor.Normalise();
        }
        // Two entries for the same monitor would mean the same menu twice.
        Monitors = Monitors.GroupBy(monitor => monitor.Monitor).Select(group => group.First()).OrderBy(monitor => monitor.Monitor).ToList();
    }
}
