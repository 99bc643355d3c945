using System.Collections.ObjectModel;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Zones;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>
/// One monitor's snap-zone setup as editor state: a layout chooser, the
/// layout's knobs, and a scaled preview of the zones it produces. Mutations
/// rebuild the preview eagerly — a few rectangles, synchronous and cheap,
/// so every keystroke is honest about what the next snap will do.
/// </summary>
public sealed class ZoneMonitorRow : ObservableObject
{
    private readonly MonitorInfo _monitor;
    private readonly MonitorZoneSettings _settings;
    private readonly Action _changed;
    private ZoneTemplateChoice _selectedTemplate;

    public ObservableCollection<ZoneTemplateChoice> Templates { get; } = [];

    public ObservableCollection<ZonePreviewRect> Preview { get; } = [];

    /// <summary>The preview surface, fitted to the monitor's working area.</summary>
    public double PreviewWidth { get; private set; } = MaximumPreviewWidth;
    public double PreviewHeight { get; private set; } = MaximumPreviewHeight;

    public ZoneMonitorRow(
        MonitorInfo monitor,
        MonitorZoneSettings settings,
        Action changed)
    {
        _monitor = monitor;
        _settings = settings;
        _changed = changed;

        foreach (ZoneTemplate template in Enum.GetValues<ZoneTemplate>())
        {
            Templates.Add(new ZoneTemplateChoice(template));
        }
        // First throws if the stored template is missing from the enum values.
        _selectedTemplate = Templates.First(choice => choice.Template == settings.Template);
        Rebuild();
    }

    public string Header
    {
        get
        {
            string header = Loc.Format("Zones.Monitor", _monitor.Number)
                + "   ·   " + _monitor.Bounds.Width + "×" + _monitor.Bounds.Height;
            return _monitor.IsPrimary ? header + "   ★" : header;
        }
    }

    public ZoneTemplateChoice SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            // The null check stops a binding that clears the selection from writing to the
            // settings. Set only returns false when the value is unchanged.
            if (value is null || !Set(ref _selectedTemplate, value))
            {
                return;
            }
            _settings.Template = value.Template;
            Apply();
        }
    }

    public int Count
    {
        get => _settings.Count;
        set
        {
            if (_settings.Count == value)
            {
                return;
            }
            _settings.Count = value;
            Apply();
            Raise(nameof(Count));
        }
    }

    public int Gap
    {
        get => _settings.Gap;
        set
        {
            if (_settings.Gap == value)
            {
                return;
            }
            _settings.Gap = value;
            Apply();
            Raise(nameof(Gap));
        }
    }

    /// <summary>True when the layout carries knobs worth showing.</summary>
    public bool HasZones => _settings.Template != ZoneTemplate.None;

    /// <summary>True when the layout has no knobs — the page says so plainly.</summary>
    public bool HasNoZones => !HasZones;

    private void Apply()
    {
        // Normalise runs before the rebuild and the notifications, so the preview and the change
        // report both see the adjusted values. The setters raise Count and Gap after Apply for the
        // same reason.
        _settings.Normalise();
        Rebuild();
        _changed();
    }

    private void Rebuild()
    {
        Preview.Clear();
        IReadOnlyList<WindowBounds> zones = _settings.Compute(_monitor.WorkingArea);
        WindowBounds area = _monitor.WorkingArea;
        // With no zones or an empty area, the preview is left empty and the previous surface size
        // is kept. Announce still runs so the page picks up the HasZones flag.
        if (zones.Count == 0 || area.IsEmpty)
        {
            Announce();
            return;
        }
        // Scale is the smaller of the two fits, so the preview keeps the working area's aspect
        // ratio inside the 300×140 cap. A 1920×1040 area gives min(0.156, 0.135) = 0.135, so the
        // surface is 259×140.
        double scale = Math.Min(
            MaximumPreviewWidth / area.Width,
            MaximumPreviewHeight / area.Height);
        PreviewWidth = Math.Round(area.Width * scale);
        PreviewHeight = Math.Round(area.Height * scale);
        foreach (WindowBounds zone in zones)
        {
            // Edges are rounded separately and the size comes from their difference, so
            // neighbouring zones share the same rounded edge and never overlap or open a gap
            // through rounding alone.
            double left = Math.Round((zone.X - area.X) * scale);
            double top = Math.Round((zone.Y - area.Y) * scale);
            double right = Math.Round((zone.Right - area.X) * scale);
            double bottom = Math.Round((zone.Bottom - area.Y) * scale);
            Preview.Add(
                new ZonePreviewRect(
                    left,
                    top,
                    Math.Max(1, right - left),
                    Math.Max(1, bottom - top),
                    Preview.Count + 1));
        }
        Announce();
    }

    /// <summary>The thumbnail's surface cap, in DIPs.</summary>
    private const double MaximumPreviewWidth = 300;
    private const double MaximumPreviewHeight = 140;

    private void Announce()
    {
        Raise(nameof(HasZones));
        Raise(nameof(HasNoZones));
        Raise(nameof(PreviewWidth));
        Raise(nameof(PreviewHeight));
        Raise(nameof(ZoneCorner));
    }

    /// <summary>A hairline between zones reads as flat cells; a gap as floating cells.</summary>
    public double ZoneCorner => _settings.Gap > 0 ? 3 : 0;
}
