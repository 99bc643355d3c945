using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using VirtualDeskManager.App.Overlay;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Desktops;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Overlay;

namespace VirtualDeskManager.App.Views;

/// <summary>
/// Quick mode: every desktop's windows at once. Columns are desktops, thumbnails are live
/// DWM previews. Click a window to jump there, drag one onto another desktop to move it.
///
/// Coordinates are handled carefully because a thumbnail is two different things: the
/// DWM target rectangle is in physical pixels, while the border drawn over it lives in a
/// DPI-scaled WPF canvas. Mixing the two is what makes a grid drift apart at 4K.
/// </summary>
public partial class DesktopGridWindow : Window
{
    private const double DragThreshold = 6;
    private const byte MinimisedOpacity = 140;
    // Windows needs a moment to re-arrange its own desktops before reading them again.
    private const int CloseSettleMilliseconds = 250;
    private const double NewDesktopColumnDip = 150;
    private const int DeactivateGraceMilliseconds = 600;

    private static readonly Brush ZoneBrush = new SolidColorBrush(Color.FromRgb(27, 27, 36));
    private static readonly Brush ZoneBorder = new SolidColorBrush(Color.FromRgb(44, 44, 58));
    private static readonly Brush CurrentZoneBorder = new SolidColorBrush(Color.FromRgb(59, 130, 246));
    private static readonly Brush DropZoneBorder = new SolidColorBrush(Color.FromRgb(34, 197, 94));
    private static readonly Brush FrameBrush = new SolidColorBrush(Color.FromRgb(58, 58, 74));
    private static readonly Brush HoverFrameBrush = new SolidColorBrush(Color.FromRgb(96, 165, 250));
    private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(230, 230, 240));
    private static readonly Brush DimTextBrush = new SolidColorBrush(Color.FromRgb(154, 154, 173));
    private static readonly Brush CloseBackground = new SolidColorBrush(Color.FromRgb(209, 52, 56));
    private static readonly Brush CloseGlyph = new SolidColorBrush(Color.FromRgb(255, 255, 255));

    private readonly IVirtualDesktopService _desktops;
    private readonly IWindowManager _windows;
    private readonly IAppLogger _logger;
    private readonly uint _ownProcessId;
    private readonly WindowMenu? _menu;
    private readonly AccionesEscritorios? _acciones;

    // When a dialog of our own has focus, that is not the user leaving.
    private bool _menuOpen;
    private bool _dialogOpen;

    // One entry per remove button. Built apart from _zones because the pinned zone has
    // none: it is not a desktop, so deleting it means nothing.
    private readonly List<(int Zone, LayoutRect Bounds, Border Panel)> _removeButtons = new();

    // How many windows each desktop really has. Counted in Build(), where every window is
    // already being read; asking Windows again before deleting would read them all twice.
    private readonly Dictionary<Guid, int> _windowCount = new();

    private LayoutRect _newDesktop;
    private Border? _newDesktopPanel;

    private readonly List<GridEntry> _entries = new();
    private readonly List<ZoneVisual> _zones = new();
    private DpiScale _dpi = new(1, 1);
    private nint _foregroundBefore;
    private GridEntry? _pressed;
    private Point _pressedAt;
    private bool _dragging;
    private bool _closedFromCross;
    private DateTime _ignoreDeactivateUntil = DateTime.MinValue;
    private int _dropZone = -1;

    public DesktopGridWindow(
        IVirtualDesktopService desktops,
        IWindowManager windows,
        uint ownProcessId,
        IAppLogger? logger = null,
        WindowMenu? menu = null,
        // Opcional: sin esto el grid no crea, renombra ni borra escritorios.
        AccionesEscritorios? acciones = null)
    {
        InitializeComponent();

        _acciones = acciones;
        _desktops = desktops;
        _windows = windows;
        _ownProcessId = ownProcessId;
        _logger = logger ?? NullAppLogger.Instance;
        _menu = menu;
        if (_menu != null)
        {
            // Moving a window changes the desktops behind the grid even when the grid
            // stays open, so it is rebuilt.
            _menu.AfterAction = () => Dispatcher.BeginInvoke((Action)(() =>
            {
                if (IsOpen) Build();
            }));
        }
        FlowDirection = Loc.Instance.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        Surface.MouseLeftButtonDown += OnMouseDown;
        Surface.MouseMove += OnMouseMove;
        Surface.MouseLeftButtonUp += OnMouseUp;
        Surface.MouseRightButtonUp += OnRightButtonUp;
        PreviewKeyDown += OnKeyDown;
        Deactivated += OnDeactivated;
        Closed += (_, _) => Teardown();
    }

    public bool IsOpen { get; private set; }

    public void ShowGrid()
    {
        if (IsOpen) return;

        _foregroundBefore = _windows.GetForegroundWindow();

        PlaceOverScreen();
        Show();
        // Scale is not settled until the window has a handle.
        _dpi = VisualTreeHelper.GetDpi(this);
        // Build lays out in physical pixels from ActualWidth and ActualHeight, which are only
        // meaningful once the window has been shown and sized.
        Build();
        // Set after Build so the AfterAction rebuild and the deactivation checks see the grid as
        // open only once its contents exist.
        IsOpen = true;
        Activate();
        Focus();

        _logger.Info(
            "DesktopOperation",
            ("Operation", "ShowGrid"),
            ("What", "DesktopGrid"),
            ("Visible", IsVisible),
            ("Active", IsActive),
            ("Bounds", $"{Left},{Top} {ActualWidth}x{ActualHeight}"),
            ("Dpi", _dpi.DpiScaleX),
            ("Zones", _zones.Count),
            ("Windows", _entries.Count),
            ("Foreground", _windows.GetForegroundWindow() == new WindowInteropHelper(this).Handle));
    }

    public void HideGrid()
    {
        if (!IsOpen) return;

        IsOpen = false;
        Teardown();
        Hide();

        if (_foregroundBefore != 0 && _windows.IsWindow(_foregroundBefore))
        {
            _windows.ActivateWindow(_foregroundBefore);
        }
        _foregroundBefore = 0;
    }

    /// <summary>Create the window handle without showing the window.</summary>
    public void Prewarm() => new WindowInteropHelper(this).EnsureHandle();

    private void PlaceOverScreen()
    {
        // Re-apply placement on each show because this window is reused as a
        // prewarmed singleton.
        WindowState = WindowState.Normal;
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
    }

    #region Build

    private void Build()
    {
        // Disposes the previous DWM thumbnails before registering new ones; without this every
        // rebuild would leave registered thumbnails painted over the surface.
        Teardown();

        var desktops = _desktops.GetDesktops();
        if (desktops.Count == 0) return;

        var current = _desktops.GetCurrentDesktop();

        // One pass over the windows, grouped by the desktop that owns them. Asking each
        // desktop for its own windows would walk the window list once per column.
        var byDesktop = new Dictionary<Guid, List<WindowInfo>>();
        foreach (var desktop in desktops) byDesktop[desktop.Id] = new List<WindowInfo>();

        var pinned = new List<WindowInfo>();

        foreach (var window in _windows.GetTopLevelWindows())
        {
            if (window.ProcessId == _ownProcessId) continue;
            if (!IsWorthShowing(window)) continue;

            // Windows without a known desktop go to the pinned strip.
            var desktopId = _desktops.GetWindowDesktopId(window.Handle);

            // A desktop id that is not in the list just read (for example a desktop removed
            // between the two calls) is treated like no desktop, so the window still shows, in the
            // pinned strip.
            if (desktopId != null && byDesktop.TryGetValue(desktopId.Value, out var list))
            {
                list.Add(window);
            }
            else
            {
                pinned.Add(window);
            }
        }

        // Column order follows GetDesktops, so layout.Columns[i] and desktops[i] refer to the same
        // desktop in the loop below.
        var columns = desktops.Select(desktop => byDesktop[desktop.Id]
            .Select(w => CreateEntry(w, desktop.Id))
            .ToList()).ToList();
        var strip = pinned.Select(w => CreateEntry(w, null)).ToList();

        var options = new DesktopGridLayoutOptions
        {
            // Only offered when a desktop can actually be created.
            NewDesktopColumnWidth = _acciones?.PuedeCrear == true ? ToPixelsX(NewDesktopColumnDip) : 0,
        };

        var layout = DesktopGridLayout.Compute(
            // Physical pixels, the same space the thumbnails are drawn in.
            ToPixelsX(ActualWidth),
            ToPixelsY(ActualHeight),
            columns.Select(c => (IReadOnlyList<double>)c.Select(e => e.AspectRatio).ToList()).ToList(),
            strip.Select(e => e.AspectRatio).ToList(),
            options);

        // With one desktop left no remove button is drawn; the last desktop is not offered for
        // removal.
        bool puedeEliminar = _acciones?.PuedeEliminar == true && desktops.Count > 1;

        if (!layout.PinnedStrip.IsEmpty)
        {
            DrawZone(layout.PinnedStrip, Loc.Get("Grid.Pinned"), isCurrent: false, desktopId: null, index: -1);
            PlaceCells(strip, layout.PinnedCells);
        }

        for (int i = 0; i < layout.Columns.Count; i++)
        {
            var column = layout.Columns[i];
            var desktop = desktops[i];
            bool isCurrent = current != null && current.Id == desktop.Id;
            string title = desktop.HasName ? desktop.Name : Loc.Format("Overlay.DesktopNumber", desktop.Number);

            DrawZone(
                new LayoutRect(column.Header.Left, column.Header.Top, column.Header.Width, column.Header.Height + column.Body.Height),
                title, isCurrent, desktop.Id, index: i);

            PlaceCells(columns[i], column.Cells);
            // Counts only windows that passed the filters above, which is what RemoveDesktop
            // reports as the number of windows on the desktop.
            _windowCount[desktop.Id] = columns[i].Count;

            // The zone just added by DrawZone is the last in _zones, so Count - 1 is its index;
            // this depends on DrawZone adding exactly one zone for each desktop column.
            if (puedeEliminar) DrawRemoveButton(_zones.Count - 1, column.Header);
        }

        if (!layout.NewDesktop.IsEmpty) DrawNewDesktop(layout.NewDesktop);

        DrawHint();
    }

    private static bool IsWorthShowing(WindowInfo window) =>
        // Skips the UWP core window class.
        !string.Equals(window.ClassName, "Windows.UI.Core.CoreWindow", StringComparison.Ordinal);

    private GridEntry CreateEntry(WindowInfo window, Guid? desktopId)
    {
        var thumbnail = DwmThumbnail.Register(new WindowInteropHelper(this).Handle, window.Handle, _logger);
        return new GridEntry(window, desktopId, thumbnail);
    }

    /// <summary>
    /// Draws the frame, caption and close button of each cell and places its thumbnail.
    /// </summary>
    private void PlaceCells(IReadOnlyList<GridEntry> entries, IReadOnlyList<GridCellLayout> cells)
    {
        // Bounded by both lists so a layout that returns fewer cells than entries drops the extra
        // windows instead of throwing; entries without a cell are never added to _entries.
        for (int i = 0; i < entries.Count && i < cells.Count; i++)
        {
            var entry = entries[i];
            var cell = cells[i];

            entry.Thumbnail = cell.Thumbnail;
            entry.Caption = cell.Caption;
            entry.Close = cell.Close;

            entry.Frame = DrawFrame(cell.Thumbnail);
            entry.Label = DrawCaption(cell.Caption, entry.Window);
            entry.CloseButton = DrawCloseButton(cell.Close);

            // Called after the rectangles are stored; the DWM target rectangle is in physical
            // pixels, while the WPF elements above were converted to DIPs.
            entry.PlaceThumbnail();
            _entries.Add(entry);
        }
    }

    private void DrawZone(LayoutRect rect, string title, bool isCurrent, Guid? desktopId, int index)
    {
        var panel = new Border
        {
            Width = ToDipX(rect.Width),
            Height = ToDipY(rect.Height),
            Background = ZoneBrush,
            BorderBrush = isCurrent ? CurrentZoneBorder : ZoneBorder,
            BorderThickness = new Thickness(isCurrent ? 2 : 1),
            CornerRadius = new CornerRadius(10),
        };
        Canvas.SetLeft(panel, ToDipX(rect.Left));
        Canvas.SetTop(panel, ToDipY(rect.Top));
        Surface.Children.Add(panel);

        var caption = new TextBlock
        {
            Text = title,
            Foreground = isCurrent ? TextBrush : DimTextBrush,
            FontSize = 15,
            FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            // Must stay clear of the ✕ at the right edge of the header, or the title
            // sits underneath the button that erases this column.
            MaxWidth = Math.Max(0, ToDipX(rect.Width) - 64),
        };
        Canvas.SetLeft(caption, ToDipX(rect.Left) + 14);
        Canvas.SetTop(caption, ToDipY(rect.Top) + 12);
        Surface.Children.Add(caption);

        // The pinned strip has no desktop behind it to switch to or move windows onto.
        if (desktopId != null) _zones.Add(new ZoneVisual(index, desktopId.Value, rect, panel, isCurrent));
    }

    private Border DrawFrame(LayoutRect thumbnail)
    {
        // A few pixels larger than the thumbnail it outlines.
        var frame = new Border
        {
            Width = ToDipX(thumbnail.Width) + 6,
            Height = ToDipY(thumbnail.Height) + 6,
            BorderBrush = FrameBrush,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(frame, ToDipX(thumbnail.Left) - 3);
        Canvas.SetTop(frame, ToDipY(thumbnail.Top) - 3);
        Surface.Children.Add(frame);
        return frame;
    }

    private Border? DrawCloseButton(LayoutRect close)
    {
        if (close.IsEmpty) return null;

        var button = new Border
        {
            Width = ToDipX(close.Width),
            Height = ToDipY(close.Height),
            Background = CloseBackground,
            CornerRadius = new CornerRadius(4),
            // Clicks land on the surface so highlight and hit-testing stay in one place.
            IsHitTestVisible = false,
        };
        var glyph = new TextBlock
        {
            Text = "✕",
            Foreground = CloseGlyph,
            FontSize = ToDipY(close.Height) * 0.50,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Child = glyph;
        Canvas.SetLeft(button, ToDipX(close.Left));
        Canvas.SetTop(button, ToDipY(close.Top));
        Surface.Children.Add(button);
        return button;
    }

    private void DrawRemoveButton(int zone, LayoutRect header)
    {
        // The button is square, at least 16 pixels, and 16 pixels shorter than the header. For
        // example, a 48-pixel header gives a 32-pixel button placed 10 pixels in from the right
        // edge and vertically centred: top = 8.
        int size = Math.Max(16, header.Height - 16);
        var bounds = new LayoutRect(
            header.Right - 10 - size,
            header.Top + (header.Height - size) / 2,
            size, size);

        // Hit-testing is done by bounds in ShowDesktopControls and RemoveButtonAt, so the element
        // itself never takes the click and starts hidden until the pointer is over its column.
        var button = new Border
        {
            Width = ToDipX(bounds.Width),
            Height = ToDipY(bounds.Height),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            IsHitTestVisible = false,
            Visibility = Visibility.Hidden,
        };
        button.Child = new TextBlock
        {
            Text = "✕",
            Foreground = DimTextBrush,
            FontSize = ToDipY(bounds.Height) * 0.45,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Canvas.SetLeft(button, ToDipX(bounds.Left));
        Canvas.SetTop(button, ToDipY(bounds.Top));
        Surface.Children.Add(button);

        _removeButtons.Add((zone, bounds, button));
    }

    private void DrawNewDesktop(LayoutRect rect)
    {
        _newDesktop = rect;
        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        content.Children.Add(new TextBlock
        {
            Text = "+",
            FontSize = 34,
            Foreground = DimTextBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        content.Children.Add(new TextBlock
        {
            Text = Loc.Get("Vdesk.NewDesktop"),
            FontSize = 13,
            Foreground = DimTextBrush,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            // Column is ~150 dip wide here; keep text inside the border.
            MaxWidth = Math.Max(0, ToDipX(rect.Width) - 16),
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        _newDesktopPanel = new Border
        {
            Width = ToDipX(rect.Width),
            Height = ToDipY(rect.Height),
            BorderBrush = ZoneBorder,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Background = Brushes.Transparent,
            Child = content,
        };
        Canvas.SetLeft(_newDesktopPanel, ToDipX(rect.Left));
        Canvas.SetTop(_newDesktopPanel, ToDipY(rect.Top));
        Surface.Children.Add(_newDesktopPanel);
    }

    /// <summary>
    /// Shows the remove button of the column under the pointer and highlights the
    /// control the pointer is on.
    /// </summary>
    private void ShowDesktopControls(Point position)
    {
        int x = ToPixelsX(position.X), y = ToPixelsY(position.Y);
        int zone = ZoneAt(position);

        foreach (var (index, bounds, panel) in _removeButtons)
        {
            bool hover = bounds.Contains(x, y);
            // Only the column under the pointer shows its remove button; hover colours apply only
            // when the pointer is on the button itself.
            panel.Visibility = index == zone ? Visibility.Visible : Visibility.Hidden;
            panel.Background = hover ? CloseBackground : Brushes.Transparent;
            ((TextBlock)panel.Child).Foreground = hover ? CloseGlyph : DimTextBrush;
        }

        if (_newDesktopPanel != null)
        {
            _newDesktopPanel.BorderBrush = _newDesktop.Contains(x, y) ? CurrentZoneBorder : ZoneBorder;
        }
    }

    /// <summary>La cruz que toca el puntero, o -1. Aparte de <see cref="ZoneAt"/>, porque
    /// eliminar no es cambiar de escritorio.</summary>
    private int RemoveButtonAt(Point position)
    {
        int x = ToPixelsX(position.X), y = ToPixelsY(position.Y);
        foreach (var (zone, bounds, _) in _removeButtons)
        {
            if (bounds.Contains(x, y)) return zone;
        }
        return -1;
    }

    private bool IsOnNewDesktop(Point position)
    {
        if (_newDesktop.IsEmpty) return false;
        return _newDesktop.Contains(ToPixelsX(position.X), ToPixelsY(position.Y));
    }

    /// <summary>El placeholder "+": crea un escritorio nuevo y vuelve a mostrar el grid.</summary>
    private void CreateDesktop()
    {
        if (_acciones == null) return;
        RunOutside(_acciones.Crear);
    }

    /// <summary>
    /// La ✕ de cada columna. Se pasa cuántas ventanas tiene dentro, se pregunta si hace
    /// falta y el escritorio se borra con el grid fuera de en medio.
    /// </summary>
    private void RemoveDesktop(ZoneVisual zone)
    {
        if (_acciones == null) return;

        var propuesta = _acciones.Describir(
            zone.DesktopId, _windowCount.GetValueOrDefault(zone.DesktopId));
        // A null proposal means the desktop cannot be removed, and the message given is that it is
        // the last one.
        if (propuesta == null)
        {
            Tell(Loc.Get("Desktops.RemoveLast"));
            return;
        }

        var pregunta = propuesta.Pregunta();
        // No question means removal needs no confirmation, for example when the desktop is empty.
        if (pregunta != null && !Ask(pregunta)) return;

        var desktop = zone.DesktopId;
        // Captured into a local so the deferred call does not depend on the zone record after the
        // grid is rebuilt.
        RunOutside(() => _acciones.Eliminar(desktop));
    }

    /// <summary>Renombrar desde el grid.</summary>
    private void RenameDesktop(ZoneVisual zone, string current)
    {
        if (_acciones == null) return;

        // While the prompt is open, losing focus is not the user leaving.
        _dialogOpen = true;
        string? name;
        try
        {
            name = TextPromptWindow.Ask(this, Loc.Get("Vdesk.Rename"), Loc.Get("Vdesk.DesktopName"), current);
        }
        finally
        {
            _dialogOpen = false;
        }

        if (name != null)
        {
            var error = _acciones.Renombrar(zone.DesktopId, name);
            if (error != null) Tell(error);
        }

        // Rebuilt even when the prompt was cancelled, because the prompt took focus and the grid
        // reactivates below.
        Build();
        if (IsOpen && !HasForeground()) Activate();
    }

    /// <summary>Deja el grid detrás, ejecuta, lo vuelve a poner y avisa si hubo error.</summary>
    private void RunOutside(Func<string?> action)
    {
        var before = _foregroundBefore;
        _foregroundBefore = 0;
        // HideGrid restores the foreground to _foregroundBefore when it is non-zero; clearing it
        // first stops focus going back to an old window while a desktop is created or removed, and
        // the saved value is put back once the grid shows again.
        HideGrid();
        var error = action();
        // ShowGrid overwrites _foregroundBefore with whatever is in front now, so the saved value
        // is restored after it, so a later Escape still returns to the window that was active
        // before the grid first opened.
        ShowGrid();
        _foregroundBefore = before;
        if (error != null) Tell(error);
    }

    /// <summary>Pregunta sí o no. El por defecto es el no, para que Enter sin mirar no
    /// borre nada.</summary>
    private bool Ask(string question)
    {
        _dialogOpen = true;
        try
        {
            return MessageBox.Show(this, question, "Virtual Desk Manager",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        }
        finally
        {
            _dialogOpen = false;
            if (IsOpen && !HasForeground()) Activate();
        }
    }

    /// <summary>Avisa con un mensaje informativo.</summary>
    private void Tell(string message)
    {
        _dialogOpen = true;
        try
        {
            MessageBox.Show(this, message, "Virtual Desk Manager", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            _dialogOpen = false;
            if (IsOpen && !HasForeground()) Activate();
        }
    }

    /// <summary>Same as the panel's close button: a request, not a kill.</summary>
    private void CloseEntry(GridEntry entry)
    {
        // Closing may hand the foreground elsewhere for a moment; the deactivation guard
        // must not take that for the user leaving.
        _ignoreDeactivateUntil = DateTime.UtcNow.AddMilliseconds(DeactivateGraceMilliseconds);

        var result = _windows.CloseWindow(entry.Window.Handle);
        _logger.Info(
            "DesktopOperation",
            ("Operation", "CloseFromGrid"),
            ("Window", entry.Window.Handle),
            ("Process", entry.Window.ProcessName),
            ("Status", result.Status));

        // On failure nothing changed, so there is nothing to refresh.
        if (!result.IsSuccess) return;

        // Refresh once the app has had a chance to act.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
        {
            // ConfigureAwait(true) resumes on the dispatcher thread, which Build needs to touch
            // the canvas.
            await Task.Delay(CloseSettleMilliseconds).ConfigureAwait(true);
            // IsVisible rather than IsOpen: the grid may have been hidden during the delay, and
            // then there is nothing to rebuild.
            if (IsVisible) Build();
        }));
    }

    private TextBlock DrawCaption(LayoutRect caption, WindowInfo window)
    {
        var title = string.IsNullOrWhiteSpace(window.Title) ? window.ProcessName : window.Title;
        if (window.IsMinimized) title = Loc.Format("Grid.Minimised", title);

        var label = new TextBlock
        {
            Text = title,
            Foreground = window.IsMinimized ? DimTextBrush : TextBrush,
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Width = Math.Max(0, ToDipX(caption.Width) - 8),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(label, ToDipX(caption.Left) + 4);
        Canvas.SetTop(label, ToDipY(caption.Top) + 4);
        Surface.Children.Add(label);
        return label;
    }

    private void DrawHint()
    {
        var hint = new TextBlock
        {
            Text = Loc.Get("Grid.Hint"),
            Foreground = DimTextBrush,
            FontSize = 12,
            IsHitTestVisible = false,
        };
        hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Hint positions use ActualWidth and ActualHeight directly because the canvas is in DIPs;
        // only layout rectangles need converting.
        Canvas.SetLeft(hint, (ActualWidth - hint.DesiredSize.Width) / 2);
        Canvas.SetTop(hint, ActualHeight - hint.DesiredSize.Height - 6);
        Surface.Children.Add(hint);
    }

    private void Teardown()
    {
        foreach (var entry in _entries) entry.Dispose();
        _entries.Clear();
        _zones.Clear();
        _removeButtons.Clear();
        _windowCount.Clear();
        _newDesktop = default;
        _newDesktopPanel = null;
        Surface.Children.Clear();
        _pressed = null;
        _dragging = false;
        _dropZone = -1;
        // Clears the hand cursor from Highlight; an override left set would keep the hand after
        // the grid is gone.
        Mouse.OverrideCursor = null;
    }

    #endregion

    #region Interaction

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            HideGrid();
        }
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        // Focus moving to our own menu, dialog or an in-progress drag is not the user leaving the
        // grid.
        if (!IsOpen || _dragging || _menuOpen || _dialogOpen) return;

        // Right after closing a window the foreground may briefly go elsewhere. Wait,
        // and hide only if the grid still has not got it back.
        if (DateTime.UtcNow < _ignoreDeactivateUntil)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
            {
                await Task.Delay(DeactivateGraceMilliseconds).ConfigureAwait(true);
                // Re-checked after the delay because the grid may have been closed, a drag
                // started, or focus come back meanwhile.
                if (IsOpen && !_dragging && !HasForeground()) HideGrid();
            }));
            return;
        }

        _logger.Debug("DesktopOperation", ("Operation", "DesktopGridDeactivated"));
        HideGrid();
    }

    private void OnRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var position = e.GetPosition(Surface);
        // Without a window menu, a right-click on a window is handled like one on its column.
        var entry = _menu == null ? null : HitTest(position);

        if (entry == null)
        {
            int zone = ZoneAt(position);
            if (zone >= 0 && _acciones != null)
            {
                e.Handled = true;
                OpenDesktopMenu(_zones[zone]);
                return;
            }

            // A right-click outside any column closes the grid.
            HideGrid();
            return;
        }

        e.Handled = true;
        OpenMenu(entry);
    }

    /// <summary>Whether the grid is the foreground window.</summary>
    private bool HasForeground() =>
        _windows.GetForegroundWindow() == new WindowInteropHelper(this).Handle;

    /// <summary>
    /// Opens the window menu for <paramref name="entry"/>'s window.
    /// </summary>
    private void OpenMenu(GridEntry entry)
    {
        var handle = entry.Window.Handle;

        var menu = new ContextMenu
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            StaysOpen = false,
            // ContextMenu is a fresh popup tree, so it does not inherit the window's
            // flow direction.
            FlowDirection = FlowDirection,
        };

        menu.Items.Add(_menu!.AlwaysOnTop(handle, entry.Window.IsTopMost));
        menu.Items.Add(_menu.ShowOnAllDesktops(handle));
        menu.Items.Add(_menu.MoveToDesktop(handle));
        menu.Items.Add(new Separator());

        var close = new MenuItem { Header = Loc.Get("Overlay.Close") };
        close.Click += (_, _) => CloseEntry(entry);
        menu.Items.Add(close);

        menu.Closed += (_, _) =>
        {
            _menuOpen = false;
            if (IsOpen && !HasForeground()) Activate();
        };
        _menuOpen = true;
        // Keep the window the menu belongs to marked while the menu is open.
        Highlight(entry);
        menu.IsOpen = true;
    }

    /// <summary>
    /// El menú contextual de un escritorio entero. Eliminar sale deshabilitado, no oculto,
    /// cuando no se puede.
    /// </summary>
    private void OpenDesktopMenu(ZoneVisual zone)
    {
        // Read again rather than from the zone, since the zone keeps only the id and the name is
        // needed for the rename prompt.
        var desktop = _desktops.GetDesktops().FirstOrDefault(d => d.Id == zone.DesktopId);
        if (desktop == null || _acciones == null) return;

        var menu = new ContextMenu
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            StaysOpen = false,
            FlowDirection = FlowDirection,
        };

        var go = new MenuItem { Header = Loc.Get("Vdesk.GoToDesktop"), IsEnabled = !zone.IsCurrent };
        go.Click += (_, _) => GoToDesktop(zone.DesktopId);
        menu.Items.Add(go);

        var rename = new MenuItem { Header = Loc.Get("Vdesk.Rename") };
        // Deferred so the prompt opens after the menu has closed and its own focus handling is
        // done.
        rename.Click += (_, _) => Dispatcher.BeginInvoke((Action)(() => RenameDesktop(zone, desktop.Name)));
        menu.Items.Add(rename);

        menu.Items.Add(new Separator());

        // Counts only desktop columns, as the pinned strip never enters _zones; the tooltip
        // explains which of the two reasons applies.
        bool puede = _zones.Count > 1 && _acciones.PuedeEliminar;
        var eliminar = new MenuItem
        {
            Header = Loc.Get("Desktops.Remove"),
            Foreground = CloseBackground,
            IsEnabled = puede,
            ToolTip = puede ? null : Loc.Get(_acciones.PuedeEliminar ? "Desktops.RemoveLast" : "Desktops.RemoveUnsupported"),
        };
        ToolTipService.SetShowOnDisabled(eliminar, true);
        eliminar.Click += (_, _) => Dispatcher.BeginInvoke((Action)(() => RemoveDesktop(zone)));
        menu.Items.Add(eliminar);

        menu.Closed += (_, _) =>
        {
            _menuOpen = false;
            // Skipped while a dialog is up, since activating the grid would pull focus from the
            // dialog opened by a menu item.
            if (IsOpen && !_dialogOpen && !HasForeground()) Activate();
        };
        _menuOpen = true;
        menu.IsOpen = true;
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A new press ends any earlier one, whose release may never have reached the grid: hidden
        // before it came, the grid would otherwise swallow the first click after it shows again.
        _closedFromCross = false;
        var position = e.GetPosition(Surface);
        _pressedAt = position;
        var closing = CloseButtonAt(position);

        if (closing != null)
        {
            // This click belongs to the cross. Taking it as the start of a drag or
            // falling through to GoTo would activate the very window being closed.
            _closedFromCross = true;
            // Returns before hit-testing so the press never becomes _pressed and cannot start a
            // drag of the window being closed.
            CloseEntry(closing);
            return;
        }

        int removing = RemoveButtonAt(position);
        if (removing >= 0)
        {
            // Marked like the window cross so the release of this same click is swallowed instead
            // of being read as a click on bare space in the column.
            _closedFromCross = true;
            var zone = _zones[removing];
            // Fuera del mouse-down y aplazado: el propio clic todavía no ha terminado de
            // despacharse.
            Dispatcher.BeginInvoke((Action)(() => RemoveDesktop(zone)));
            return;
        }

        if (IsOnNewDesktop(position))
        {
            // Same as the remove button: the release must not switch to the desktop under the
            // pointer.
            _closedFromCross = true;
            Dispatcher.BeginInvoke((Action)CreateDesktop);
            return;
        }

        _pressed = HitTest(position);
        _dragging = false;
        // Capture keeps mouse moves and the release coming to the surface even when the pointer
        // leaves it mid-drag.
        if (_pressed != null) Surface.CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(Surface);

        if (_pressed == null)
        {
            Highlight(HitTest(position));
            ShowDesktopControls(position);
            return;
        }

        if (!_dragging)
        {
            var offset = position - _pressedAt;
            // Movement under 6 DIPs in both axes is still a click; a slight shake on press must
            // not turn it into a drag.
            if (Math.Abs(offset.X) < DragThreshold && Math.Abs(offset.Y) < DragThreshold) return;

            _dragging = true;
            // Same mark the pointer leaves on hover, so it is unambiguous which window moves.
            _pressed.Frame!.BorderBrush = HoverFrameBrush;
        }

        var rect = DraggedRect(position, _pressed);
        _pressed.PlaceThumbnail(rect);

        if (_pressed.Frame != null)
        {
            Canvas.SetLeft(_pressed.Frame, ToDipX(rect.Left) - 3);
            Canvas.SetTop(_pressed.Frame, ToDipY(rect.Top) - 3);
            _pressed.Frame.Width = ToDipX(rect.Width) + 6;
            _pressed.Frame.Height = ToDipY(rect.Height) + 6;
        }

        // The window travels with the pointer, so its caption has to go with it.
        if (_pressed.Label != null) _pressed.Label.Visibility = Visibility.Collapsed;

        ShowDropTarget(ZoneAt(position));
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        Surface.ReleaseMouseCapture();

        // A press on a close cross, a remove button or the new-desktop tile already acted on
        // mouse-down and set no _pressed, so without this early return the release would fall
        // through to the empty-space path and switch desktops or hide the grid.
        if (_closedFromCross)
        {
            _closedFromCross = false;
            return;
        }

        var pressed = _pressed;
        bool dragged = _dragging;
        var position = e.GetPosition(Surface);
        _pressed = null;
        _dragging = false;

        if (pressed == null)
        {
            // A click on bare space inside a column goes to that desktop.
            int empty = ZoneAt(position);
            if (empty >= 0)
            {
                GoToDesktop(_zones[empty].DesktopId);
                return;
            }

            HideGrid();
            return;
        }

        if (!dragged)
        {
            GoTo(pressed);
            return;
        }

        // Clears the green drop highlight before the grid is rebuilt or left as is.
        ShowDropTarget(-1);

        int zone = ZoneAt(position);
        // Dropping on the window's own desktop is not a move; a pinned window has a null DesktopId
        // and so moves onto any column.
        if (zone >= 0 && _zones[zone].DesktopId != pressed.DesktopId)
        {
            Move(pressed, _zones[zone].DesktopId);
            return;
        }

        // Dropped back where it came from, or on the pinned strip.
        Build();
    }

    /// <summary>The thumbnail follows the cursor, centred on it.</summary>
    private LayoutRect DraggedRect(Point cursor, GridEntry entry)
    {
        // Half the laid-out size, but at least 120 by 80 pixels so small thumbnails stay visible.
        // For example, a 300 by 200 cell drags as 150 by 100, centred on the cursor.
        int width = Math.Max(120, entry.Thumbnail.Width / 2);
        int height = Math.Max(80, entry.Thumbnail.Height / 2);
        int cx = ToPixelsX(cursor.X), cy = ToPixelsY(cursor.Y);
        return new LayoutRect(cx - width / 2, cy - height / 2, width, height);
    }

    private void GoToDesktop(Guid desktop)
    {
        // Cleared so HideGrid does not reactivate the old window on top of the desktop just
        // switched to.
        _foregroundBefore = 0;
        HideGrid();

        var result = _desktops.SwitchToDesktop(desktop);
        _logger.Info(
            "DesktopOperation",
            ("Operation", "GoToDesktop"),
            ("Desktop", desktop),
            ("Status", result.Status));
    }

    private void GoTo(GridEntry entry)
    {
        _foregroundBefore = 0;
        HideGrid();

        if (entry.DesktopId is { } desktop) _desktops.SwitchToDesktop(desktop);

        // After the switch, so a window on another desktop is asked for while it is
        // visible; activating one the user cannot see would be a failure.
        var result = _windows.ActivateWindow(entry.Window.Handle);
        if (!result.IsSuccess)
        {
            _logger.Warn(
                "DesktopOperationFailed",
                ("Where", "GoTo"),
                ("Window", entry.Window.HandleText),
                ("Error", result.Error));
        }
    }

    private void Move(GridEntry entry, Guid target)
    {
        var result = _desktops.MoveWindowToDesktop(entry.Window.Handle, target);
        if (!result.IsSuccess)
        {
            _logger.Warn(
                "DesktopOperationFailed",
                ("Where", "Move"),
                ("Window", entry.Window.HandleText),
                ("Error", result.Error));
        }

        Build();
    }

    private GridEntry? CloseButtonAt(Point position)
    {
        int x = ToPixelsX(position.X), y = ToPixelsY(position.Y);
        foreach (var entry in _entries)
        {
            // Cells too small for a close button get an empty rectangle and are skipped.
            if (!entry.Close.IsEmpty && entry.Close.Contains(x, y)) return entry;
        }
        return null;
    }

    private GridEntry? HitTest(Point position)
    {
        int x = ToPixelsX(position.X), y = ToPixelsY(position.Y);
        foreach (var entry in _entries)
        {
            // Caption too, not just the thumbnail.
            if (entry.Thumbnail.Contains(x, y) || entry.Caption.Contains(x, y)) return entry;
        }
        return null;
    }

    private int ZoneAt(Point position)
    {
        int x = ToPixelsX(position.X), y = ToPixelsY(position.Y);
        for (int i = 0; i < _zones.Count; i++)
        {
            // Header and body together.
            if (_zones[i].Bounds.Contains(x, y)) return i;
        }
        return -1;
    }

    private void Highlight(GridEntry? entry)
    {
        foreach (var e in _entries)
        {
            if (e.Frame != null)
            {
                e.Frame.BorderBrush = ReferenceEquals(e, entry) ? HoverFrameBrush : FrameBrush;
            }
        }
        // A hand cursor while over a window.
        Mouse.OverrideCursor = entry == null ? null : Cursors.Hand;
    }

    private void ShowDropTarget(int zone)
    {
        // Mouse moves repeat the same zone constantly; skipping unchanged targets avoids
        // reassigning every border on each move.
        if (zone == _dropZone) return;
        _dropZone = zone;

        for (int i = 0; i < _zones.Count; i++)
        {
            var z = _zones[i];
            z.Panel.BorderBrush = i == zone ? DropZoneBorder : z.IsCurrent ? CurrentZoneBorder : ZoneBorder;
            z.Panel.BorderThickness = new Thickness(i == zone ? 3 : z.IsCurrent ? 2 : 1);
        }
    }

    #endregion

    #region DPI conversion

    /// <summary>
    /// Rounded to whole pixels. For example, at 150% a 100-DIP width becomes 150 pixels, and 101
    /// DIPs becomes 152 (151.5 rounded to even).
    /// </summary>
    private int ToPixelsX(double dip) => (int)Math.Round(dip * _dpi.DpiScaleX);

    private int ToPixelsY(double dip) => (int)Math.Round(dip * _dpi.DpiScaleY);

    private double ToDipX(int pixels) => pixels / _dpi.DpiScaleX;

    private double ToDipY(int pixels) => pixels / _dpi.DpiScaleY;

    #endregion

    #region Data

    /// <summary>One window's thumbnail, with its registered DWM handle.</summary>
    private sealed class GridEntry : IDisposable
    {
        private readonly DwmThumbnail? _thumbnail;

        public GridEntry(WindowInfo window, Guid? desktopId, DwmThumbnail? thumbnail)
        {
            Window = window;
            DesktopId = desktopId;
            _thumbnail = thumbnail;
        }

        public WindowInfo Window { get; }

        public Guid? DesktopId { get; }

        public double AspectRatio
        {
            get
            {
                // Falls back to the window bounds when DWM gives no size; a zero-height window
                // gives 0, which the layout receives as is.
                if (_thumbnail != null && _thumbnail.AspectRatio > 0) return _thumbnail.AspectRatio;
                return Window.Bounds.Height <= 0 ? 0 : (double)Window.Bounds.Width / Window.Bounds.Height;
            }
        }

        public LayoutRect Thumbnail { get; set; }

        public LayoutRect Caption { get; set; }

        public LayoutRect Close { get; set; }

        public Border? Frame { get; set; }

        public TextBlock? Label { get; set; }

        public Border? CloseButton { get; set; }

        public void PlaceThumbnail() => PlaceThumbnail(Thumbnail);

        public void PlaceThumbnail(LayoutRect rect)
        {
            // Minimised windows are drawn translucent at opacity 140 of 255.
            _thumbnail?.Place(rect, Window.IsMinimized ? MinimisedOpacity : (byte)255);
        }

        /// <summary>
        /// Unregisters the DWM thumbnail; entries are disposed in Teardown, never reused after it.
        /// </summary>
        public void Dispose() => _thumbnail?.Dispose();
    }

    private sealed record ZoneVisual(int Index, Guid DesktopId, LayoutRect Bounds, Border Panel, bool IsCurrent);

    #endregion
}
