using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.App.Views;

/// <summary>
/// Shows the zones of a monitor while a window is dragged with Shift held, the one under the cursor
/// highlighted. Topmost, non-activating and click-through, so the drag goes on underneath it.
/// </summary>
public partial class ZoneOverlayWindow : Window
{
    private static readonly Brush ZoneFill = Frozen(Color.FromArgb(0x30, 0x00, 0x67, 0xC0));
    private static readonly Brush ActiveFill = Frozen(Color.FromArgb(0x80, 0x00, 0x67, 0xC0));
    private static readonly Brush Edge = Frozen(Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF));

    private readonly IWindowManager _windows;
    private readonly IntPtr _handle;
    private WindowBounds _area;
    private IReadOnlyList<WindowBounds>? _zones;
    private int _active = -1;

    public ZoneOverlayWindow(IWindowManager windows)
    {
        InitializeComponent();
        _windows = windows;

        // The styles are set before the window is first shown, as TaskbarBadgeWindow does.
        _handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        _windows.SetNonActivating(_handle, true);
        _windows.SetClickThrough(_handle, true);
    }

    /// <summary>
    /// Covers <paramref name="workingArea"/> (physical pixels) and draws <paramref name="zones"/>,
    /// highlighting <paramref name="activeZone"/> (-1 for none). Called on every poll of a drag, so
    /// an unchanged picture is not drawn again.
    /// </summary>
    public void ShowZones(WindowBounds workingArea, IReadOnlyList<WindowBounds> zones, int activeZone)
    {
        if (IsVisible && workingArea == _area && ReferenceEquals(zones, _zones) && activeZone == _active)
        {
            return;
        }

        _area = workingArea;
        _zones = zones;
        _active = activeZone;

        if (!IsVisible)
        {
            Show();
        }

        _windows.PlaceOnTop(_handle, workingArea.X, workingArea.Y, workingArea.Width, workingArea.Height);

        // Zones come in physical pixels, WPF lays out in DIPs.
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX is <= 0 ? 1.0 : VisualTreeHelper.GetDpi(this).DpiScaleX;
        Surface.Children.Clear();
        for (var i = 0; i < zones.Count; i++)
        {
            var zone = zones[i];
            var box = new Border
            {
                Width = zone.Width / dpi,
                Height = zone.Height / dpi,
                Background = i == activeZone ? ActiveFill : ZoneFill,
                BorderBrush = Edge,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(6),
            };

            Canvas.SetLeft(box, (zone.X - workingArea.X) / dpi);
            Canvas.SetTop(box, (zone.Y - workingArea.Y) / dpi);
            Surface.Children.Add(box);
        }
    }

    /// <summary>Hides the zones.</summary>
    public void HideZones()
    {
        if (IsVisible)
        {
            Hide();
        }
    }

    private static Brush Frozen(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }
}
