/*
 * Follows window drags reported by WindowDragTracker and, while Shift is held, shows the zones of
 * the monitor under the cursor with the zone under it highlighted; on release the window is moved
 * into that zone. Tracker events are posted to the dispatcher, where a 50 ms timer polls the
 * cursor and the Shift key for as long as a drag lasts. Apply starts or stops the tracker from the
 * settings, and OnDragEnded copies the drag state, clears it with Cancel and then snaps. When
 * SeamlessEdges is on, WindowEdgeKeeper adjusts snapped windows, and its changes are undone when
 * the feature is turned off or the service is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VirtualDeskManager.App.Views;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Zones;
using VirtualDeskManager.Windows.Native;
using VirtualDeskManager.Windows.Messaging;
using VirtualDeskManager.Windows.Zones;

using Dispatcher = System.Windows.Threading.Dispatcher;

namespace VirtualDeskManager.App;

/// <summary>
/// Shows zones while a window is dragged and snaps it to one on release.
/// </summary>
public sealed class ZoneSnapService : IDisposable
{
    /// <summary>How often the cursor is checked during a drag while the zones are showing.</summary>
    static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds( 50 );

    /// <summary>
    /// Virtual-key code of Shift, passed to GetAsyncKeyState by IsShiftDown.
    /// </summary>
    const int VkShift = 0x10;

    readonly Dispatcher _dispatcher;
    readonly IWindowManager _windows;
    readonly Func<ZoneSettings> _settings;
    readonly WindowDragTracker _tracker;
    readonly WindowEdgeKeeper _edges;
    readonly IAppLogger _logger;
    readonly System.Windows.Threading.DispatcherTimer _timer;
    ZoneOverlayWindow? _overlay;

    /// <summary>
    /// Handle of the window being dragged; 0 means no drag, which Poll and OnDragEnded both check.
    /// </summary>
    nint _dragging;
    IReadOnlyList<WindowBounds> _zones = Array.Empty<WindowBounds>();
    /// <summary>
    /// Index into _zones of the highlighted zone, or -1; only a non-negative index at release leads
    /// to a snap.
    /// </summary>
    int _activeZone = -1;
    /// <summary>
    /// Monitor whose zones are held in _zones; they are recomputed only when the cursor reaches a
    /// monitor with a different Number.
    /// </summary>
    MonitorInfo? _monitor;
    bool _disposed;

    public ZoneSnapService(Dispatcher dispatcher, IWindowManager windows, Func<ZoneSettings> settings, Win32MessageLoop loop, WindowEdgeKeeper corners, IAppLogger? logger = null)
    {
        _dispatcher = dispatcher;
        _windows = windows;
        _settings = settings;
        _edges = corners;
        _logger = logger ?? NullAppLogger.Instance;

        _tracker = new WindowDragTracker( loop, _logger );
        // BeginInvoke queues the handlers in order on the dispatcher thread, where the timer and
        // overlay can be used.
        _tracker.DragStarted += ( _, hwnd ) => _dispatcher.BeginInvoke( () => OnDragStarted( hwnd ) );
        _tracker.DragEnded += ( _, hwnd ) => _dispatcher.BeginInvoke( () => OnDragEnded( hwnd ) );

        // Input priority keeps the polling responsive while a drag is under way.
        _timer = new System.Windows.Threading.DispatcherTimer( System.Windows.Threading.DispatcherPriority.Input, dispatcher )
        {
            Interval = PollInterval,
        };
        _timer.Tick += ( _, _ ) => Poll();
    }

    /// <summary>Start or stop according to the current setting.</summary>
    public void Apply()
    {
        var settings = _settings();

        // Turning snapping off stops tracking and drops any drag in progress.
        if ( settings.Enabled && settings.SnapWhileDragging ) _tracker.Start();
        else { _tracker.Stop(); Cancel(); }

        // Edges are put back whenever seamless edges are off, even if snapping stays on.
        if ( !settings.Enabled || !settings.SeamlessEdges )
            _edges.RestoreAll();
    }

    private void OnDragStarted( nint hwnd )
    {
        var settings = _settings();
        // Drags that start with snapping off or with no handle are ignored; resetting _activeZone
        // keeps a highlight from an earlier drag from carrying over.
        if ( !settings.Enabled || !settings.SnapWhileDragging || hwnd == 0 ) return;

        _dragging = hwnd;
        _activeZone = -1;
        _timer.Start();
    }

    private void OnDragEnded( nint hwnd )
    {
        _timer.Stop();

        // Copied before Cancel clears the fields, so the overlay is hidden and the service is
        // ready for the next drag even when this method returns early.
        var dragged = _dragging;
        var zone = _activeZone;
        var monitor = _monitor;
        var zones = _zones;

        Cancel();

        // No snap unless a drag was tracked and the last poll had Shift held over a zone that
        // still fits the list; releasing Shift before the mouse sets _activeZone to -1 and the
        // window stays where it was dropped.
        if ( dragged == 0 || zone < 0 || monitor is null || zone >= zones.Count ) return;

        var target = zones[ zone ];
        var window = _windows.GetWindowInfo( dragged );

        // A maximised window has to be restored before it can be put in a zone.
        if ( window?.IsMaximized == true )
            _windows.SetWindowState( dragged, VirtualDeskManager.Core.Models.WindowVisualState.Normal );

        var result = _windows.MoveWindowVisible( dragged, target.X, target.Y, target.Width, target.Height );

        // The drag left the window where the cursor put its own edge; this corrects it.
        if ( result.IsSuccess && _settings().SeamlessEdges )
            _edges.MakeFlush( dragged );

        _logger.Info(
            "ZoneSnapped",
            ( "Window", dragged ),
            ( "Process", window?.ProcessName ?? "?" ),
            ( "Monitor", monitor.Number ),
            ( "Zone", zone + 1 ),
            ( "Status", result.Status ) );
    }

    /// <summary>The cursor and shift key are only checked while a drag is in progress.</summary>
    private void Poll()
    {
        // A tick with no drag stops the timer itself.
        if ( _dragging == 0 ) { _timer.Stop(); return; }

        // Zones appear only on demand, like PowerToys'; otherwise every drag across a
        // screen would flash them, which is exactly when they are in the way.
        if ( !IsShiftDown() )
        {
            if ( _activeZone >= 0 || _overlay?.IsVisible == true )
            {
                _activeZone = -1;
                _overlay?.HideZones();
            }
            return;
        }

        var cursor = default( POINT );
        // If the cursor position cannot be read, the overlay and highlight stay as they were for
        // this tick.
        if ( !User32.GetCursorPos( out cursor ) ) return;

        var monitor = MonitorAt( cursor.X, cursor.Y );
        if ( monitor is null ) return;

        // Comparing Number avoids recomputing zones on every tick; crossing to another monitor
        // computes zones from that monitor's settings and working area.
        if ( _monitor?.Number != monitor.Number )
        {
            _monitor = monitor;
            _zones = _settings().For( monitor.Number ).Compute( monitor.WorkingArea );
        }

        // A monitor with no zones hides the overlay and leaves nothing to snap to.
        if ( _zones.Count == 0 ) { _activeZone = -1; _overlay?.HideZones(); return; }

        _activeZone = ZoneLayout.ZoneUnder( _zones, cursor.X, cursor.Y );
        // The overlay is created on first use and redrawn on each tick with the current highlight.
        Overlay().ShowZones( monitor.WorkingArea, _zones, _activeZone );
    }

    private ZoneOverlayWindow Overlay() => _overlay ??= new ZoneOverlayWindow( _windows );

    private MonitorInfo? MonitorAt( int x, int y )
        => _windows.GetMonitors().FirstOrDefault( monitor =>
            x >= monitor.Bounds.X && x < monitor.Bounds.Right && y >= monitor.Bounds.Y && y < monitor.Bounds.Bottom );

    /// <summary>
    /// The high bit of GetAsyncKeyState's result is set while the key is down.
    /// </summary>
    private static bool IsShiftDown() => ( User32.GetAsyncKeyState( VkShift ) & 0x8000 ) != 0;

    /// <summary>
    /// Resets all drag state and hides the overlay without closing it, so it can be reused for the
    /// next drag.
    /// </summary>
    private void Cancel()
    {
        _dragging = 0;
        _activeZone = -1;
        _monitor = null;
        _zones = Array.Empty<WindowBounds>();
        _overlay?.HideZones();
    }

    public void Dispose()
    {
        if ( _disposed ) return;
        _disposed = true;

        _timer.Stop();
        // Disposing the tracker ends drag events; the overlay is closed and set to null so later
        // calls cannot reuse a closed window.
        _tracker.Dispose();
        _edges.RestoreAll();
        _overlay?.Close();
        _overlay = null;
    }
}
