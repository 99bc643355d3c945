using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Desktops;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.App.Overlay;

/// <summary>
/// One resize edge or corner of the drop-down console: a thin, nearly transparent, non-activating
/// strip. Dragging it reports the total travel since the drag began, in physical pixels, read from
/// the cursor so that the strip moving with the console does not disturb it.
/// </summary>
public partial class ConsoleResizeGrip : Window
{
    // The strip's thickness in DIPs.
    private const double StripThickness = 6;

    private readonly IWindowManager _windows;
    private readonly IntPtr _handle;
    private POINT _start;
    private bool _dragging;

    public ConsoleResizeGrip(IWindowManager windows, ConsoleResizeEdge edge)
    {
        InitializeComponent();
        _windows = windows;

        _handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        _windows.SetNonActivating(_handle, true);

        Cursor = edge switch
        {
            ConsoleResizeEdge.Left or ConsoleResizeEdge.Right => Cursors.SizeWE,
            ConsoleResizeEdge.Bottom => Cursors.SizeNS,
            ConsoleResizeEdge.BottomLeft => Cursors.SizeNESW,
            _ => Cursors.SizeNWSE,
        };

        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += (_, _) => ReleaseMouseCapture();
        // Capture lost for any reason, the button's release included, ends the drag.
        LostMouseCapture += (_, _) => Finish();
    }

    public event EventHandler? DragStarted;

    /// <summary>The travel since the drag began, in physical pixels.</summary>
    public event EventHandler<(int X, int Y)>? Dragged;

    public event EventHandler? DragCompleted;

    /// <summary>The strip's thickness in physical pixels.</summary>
    public int ThicknessPixels => (int)Math.Round(StripThickness * VisualTreeHelper.GetDpi(this).DpiScaleX);

    /// <summary>Shows the strip over <paramref name="rect"/> (physical pixels).</summary>
    public void PlaceAt(LayoutRect rect)
    {
        if (!IsVisible)
        {
            Show();
        }

        _windows.PlaceOnTop(_handle, rect.Left, rect.Top, rect.Width, rect.Height);
    }

    /// <summary>Hides the strip.</summary>
    public void HideGrip()
    {
        if (IsVisible)
        {
            Hide();
        }
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (!User32.GetCursorPos(out _start) || !CaptureMouse())
        {
            return;
        }

        _dragging = true;
        DragStarted?.Invoke(this, EventArgs.Empty);
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (_dragging && User32.GetCursorPos(out var now))
        {
            Dragged?.Invoke(this, (now.X - _start.X, now.Y - _start.Y));
        }
    }

    private void Finish()
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }
}
