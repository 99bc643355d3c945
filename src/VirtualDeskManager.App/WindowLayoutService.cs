/*
 * Saves window placements on a timer under a fingerprint of the connected monitors, and moves
 * windows back when a snapshot for the current fingerprint exists. Start loads stored snapshots,
 * subscribes to the Win32 message loop and starts the save timer. Display-change and resume
 * messages set _disturbedUntil, which blocks saving for the settling period, and they schedule a
 * delayed automatic restore on a one-shot timer. A restore that finds a snapshot clears that
 * block, so saving resumes as soon as windows are back. _snapshots and _disturbedUntil are shared
 * by timer ticks, message handling and public calls, and are guarded by _gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Layout;
using VirtualDeskManager.Windows.Messaging;

using Dispatcher = System.Windows.Threading.Dispatcher;

namespace VirtualDeskManager.App;

/// <summary>
/// Remembers window positions per display arrangement and puts them back when that arrangement
/// returns. Windows does none of this, so it relocates windows on its own terms.
/// </summary>
public sealed class WindowLayoutService : IDisposable
{
    /// <summary>Quiet time after a display change or a resume from sleep before anything is saved again.</summary>
    static readonly TimeSpan SettlingPeriod = TimeSpan.FromSeconds( 20 );

    /// <summary>
    /// Window messages and power-broadcast event codes that OnMessage treats as disruptive; the two
    /// PBT codes are the resume-from-suspend events.
    /// </summary>
    const uint WM_DISPLAYCHANGE = 0x007E;
    const uint WM_POWERBROADCAST = 0x0218;
    const int PBT_APMRESUMESUSPEND = 7;
    const int PBT_APMRESUMEAUTOMATIC = 18;

    readonly Dispatcher _dispatcher;
    readonly IWindowManager _windows;
    readonly WindowLayoutRepository _repository;
    /// <summary>
    /// Read anew on every save and restore, so changed settings take effect at once, except the
    /// save interval, which is read only in Start.
    /// </summary>
    readonly Func<WindowLayoutSettings> _settings;
    readonly Win32MessageLoop _loop;
    /// <summary>
    /// Windows of this process are left out of both saving and restoring; see Manageable.
    /// </summary>
    readonly uint _ownProcessId;
    readonly IAppLogger _logger;
    readonly System.Windows.Threading.DispatcherTimer _saveTimer;
    readonly System.Windows.Threading.DispatcherTimer _restoreTimer;

    readonly object _gate = new();
    /// <summary>
    /// Replaced with a new list rather than changed in place, by SaveCurrent and Forget under
    /// _gate.
    /// </summary>
    List<WindowLayoutSnapshot> _snapshots = new();
    /// <summary>
    /// UTC moment until which SaveCurrent refuses to save; MinValue means no disturbance is
    /// pending.
    /// </summary>
    DateTimeOffset _disturbedUntil = DateTimeOffset.MinValue;
    bool _started;
    bool _disposed;

    public WindowLayoutService(
        Dispatcher dispatcher,
        IWindowManager windows,
        WindowLayoutRepository repository,
        Func<WindowLayoutSettings> settings,
        Win32MessageLoop loop,
        uint ownProcessId,
        IAppLogger? logger = null)
    {
        _dispatcher = dispatcher;
        _windows = windows;
        _repository = repository;
        _settings = settings;
        _loop = loop;
        _ownProcessId = ownProcessId;
        _logger = logger ?? NullAppLogger.Instance;

        // Both timers belong to the given dispatcher, so their ticks run on its thread; Background
        // priority lets them wait behind input and rendering.
        _saveTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher);
        _saveTimer.Tick += (_, _) => SaveCurrent();

        _restoreTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher);
        // One-shot: it stops itself before restoring, and only Schedule starts it again.
        _restoreTimer.Tick += (_, _) => { _restoreTimer.Stop(); Restore(automatic: true); };
    }

    /// <summary>Loads what was saved earlier and starts both watching and saving.</summary>
    public void Start()
    {
        // Start runs at most once, and never after Dispose.
        if ( _started || _disposed ) return;
        _started = true;

        // Loaded before the save timer starts, so the first save merges into what was stored
        // instead of replacing it.
        _snapshots = _repository.Load().ToList();

        _loop.MessageReceived += OnMessage;

        var settings = _settings();
        settings.Normalise();

        _saveTimer.Interval = TimeSpan.FromSeconds( settings.SaveIntervalSeconds );
        _saveTimer.Start();

        _logger.Info( "WindowLayoutStarted", ( "Layouts", _snapshots.Count ), ( "Displays", CurrentFingerprint().Value ) );

        // The startup restore takes the same delayed, clamped timer path as one after a display
        // change, so it also needs RestoreAutomatically because the tick passes automatic: true.
        if ( settings.RestoreOnStartup )
            Schedule( settings.RestoreDelayMilliseconds );
    }

    /// <summary>
    /// Saves the current arrangement. Skipped while the displays are in flux, because
    /// that is exactly when the arrangement is not worth remembering.
    /// </summary>
    public void SaveCurrent()
    {
        // Enabled gates saving only; Restore does not check it, so a manual restore still works
        // when saving is off.
        if ( !_settings().Enabled ) return;

        lock ( _gate )
        {
            // Example: a display change at 10:00:00 blocks saves until 10:00:20 unless a restore
            // clears the block sooner.
            if ( DateTimeOffset.UtcNow < _disturbedUntil ) return;

            var fingerprint = CurrentFingerprint();
            // An exception from the monitor query yields Unknown, so nothing is saved under it.
            if ( !fingerprint.IsKnown ) return;

            var placements = Placements();
            if ( placements.Count == 0 ) return; // never overwrite a good layout with an empty one

            // Remember returns the updated collection, which is copied and written out in full
            // while _gate is held, so a concurrent Forget cannot interleave.
            _snapshots = WindowLayoutStore.Remember(
                    _snapshots,
                    new WindowLayoutSnapshot( fingerprint, DateTimeOffset.Now, placements ) )
                .ToList();

            _repository.Save( _snapshots );
        }
    }

    /// <summary>Moves windows back to the saved arrangement for the current displays.</summary>
    public int Restore( bool automatic = false )
    {
        var settings = _settings();
        if ( automatic && !settings.RestoreAutomatically ) return 0;

        // Only the lookup in _snapshots needs the lock; the native monitor query runs outside it.
        var fingerprint = CurrentFingerprint();

        WindowLayoutSnapshot? snapshot;
        lock ( _gate )
            snapshot = WindowLayoutStore.Find( _snapshots, fingerprint );

        if ( snapshot == null )
        {
            _logger.Info( "WindowLayoutUnknown", ( "Displays", fingerprint.Value ) );
            // -1 means no saved layout for these displays, unlike 0, which means a skipped
            // automatic restore or no window moved.
            return -1;
        }

        var windows = Manageable();
        // Match pairs saved placements with live windows; each move's handle is looked up again in
        // windows below, so it must come from that list.
        var moves = WindowLayoutStore.Match( snapshot, windows );

        var moved = 0;

        foreach ( var move in moves )
        {
            var bounds = move.Placement.Bounds;

            // A window can be maximised; it has to be restored before it will move, also when it is
            // to be maximised again, maybe on another monitor.
            if ( move.Placement.State != VirtualDeskManager.Core.Models.WindowVisualState.Maximized
                || windows.First( window => window.Handle == move.Handle ).IsMaximized )
                _windows.SetWindowState( move.Handle, VirtualDeskManager.Core.Models.WindowVisualState.Normal );

            // Only a successful move counts; a failed one is not maximised again and may already
            // have been set to Normal above.
            var result = _windows.MoveWindow( move.Handle, bounds.X, bounds.Y, bounds.Width, bounds.Height );

            if ( result.IsSuccess && move.Placement.State == VirtualDeskManager.Core.Models.WindowVisualState.Maximized )
                _windows.SetWindowState( move.Handle, VirtualDeskManager.Core.Models.WindowVisualState.Maximized );

            if ( result.IsSuccess ) moved++;
        }

        _logger.Info(
            "WindowLayoutRestored",
            ( "Displays", fingerprint.Value ),
            ( "Saved", snapshot.Placements.Count ),
            ( "Matched", moves.Count ),
            ( "Moved", moved ),
            ( "Automatic", automatic ) );

        // Ends the settling period at once, so the next save records the restored arrangement
        // instead of waiting out the remaining seconds.
        lock ( _gate )
            _disturbedUntil = DateTimeOffset.MinValue;

        return moved;
    }

    /// <summary>How many arrangements are remembered.</summary>
    public int SavedLayoutCount
    {
        get { lock ( _gate ) return _snapshots.Count; }
    }

    public bool HasLayoutForCurrentDisplays()
    {
        // Here the monitor query runs while _gate is held.
        lock ( _gate ) return WindowLayoutStore.Find( _snapshots, CurrentFingerprint() ) is not null;
    }

    /// <summary>Forget every saved arrangement.</summary>
    public void Forget()
    {
        lock ( _gate )
        {
            _snapshots = new List<WindowLayoutSnapshot>();
            // The empty list is written out too, so the cleared state survives a restart even
            // though SaveCurrent never saves an empty layout.
            _repository.Save( _snapshots );
        }
    }

    private void OnMessage( object? sender, Win32Message message )
    {
        // For WM_POWERBROADCAST the event code is in WParam; only the two resume codes count and
        // other power events are ignored.
        var disruptive = message.Message switch
        {
            WM_DISPLAYCHANGE => true,
            WM_POWERBROADCAST =>
                (int) message.WParam is PBT_APMRESUMESUSPEND or PBT_APMRESUMEAUTOMATIC,
            _ => false,
        };

        if ( !disruptive ) return;

        lock ( _gate )
            _disturbedUntil = DateTimeOffset.UtcNow + SettlingPeriod;

        _logger.Info( "WindowLayoutDisturbed", ( "Message", message.Message ) );

        // Give Windows a moment to finish, then put things back where the user had them.
        _dispatcher.BeginInvoke( () => Schedule( _settings().RestoreDelayMilliseconds ) );
    }

    private void Schedule( int delayMilliseconds )
    {
        // Stopping first restarts the countdown, so several calls in a row end in a single restore
        // after the last one.
        _restoreTimer.Stop();
        // Example: a 100 ms delay becomes 500 ms, and 60000 ms becomes 15000 ms.
        _restoreTimer.Interval = TimeSpan.FromMilliseconds( Math.Clamp( delayMilliseconds, 500, 15000 ) );
        _restoreTimer.Start();
    }

    private DisplayFingerprint CurrentFingerprint()
    {
        try
        {
            return DisplayFingerprint.Of( _windows.GetMonitors() );
        }
        catch ( Exception exception )
        {
            // The error becomes Unknown, so callers get a value to check instead of an exception.
            _logger.Error( "NativeApiError", exception, ( "Where", "CurrentFingerprint" ) );
            return DisplayFingerprint.Unknown;
        }
    }

    /// <summary>
    /// Records the same window set that Restore later matches against, with each window's state
    /// taken from WindowLayoutStore.CurrentState.
    /// </summary>
    private List<WindowPlacement> Placements()
        => Manageable()
            .Select( window => new WindowPlacement( window.ProcessName, window.ClassName, window.Title, window.Bounds, WindowLayoutStore.CurrentState( window ) ) )
            .ToList();

    private IReadOnlyList<VirtualDeskManager.Core.Models.WindowInfo> Manageable()
    {
        try
        {
            // Hidden and minimised windows, windows with empty bounds and those of this process
            // are excluded.
            return _windows.GetTopLevelWindows()
                .Where( window => window.ProcessId != _ownProcessId )
                .Where( window => window.IsVisible && !window.IsMinimized )
                .Where( window => !window.Bounds.IsEmpty )
                .ToList();
        }
        catch ( Exception exception )
        {
            _logger.Error( "NativeApiError", exception, ( "Where", "Manageable" ) );
            // An empty list makes SaveCurrent skip and Restore move nothing.
            return Array.Empty<VirtualDeskManager.Core.Models.WindowInfo>();
        }
    }

    public void Dispose()
    {
        if ( _disposed ) return;
        _disposed = true;

        // Unsubscribing first stops new disturbances; the final SaveCurrent still honours Enabled
        // and any settling period that is still running.
        _loop.MessageReceived -= OnMessage;
        _saveTimer.Stop();
        _restoreTimer.Stop();
        SaveCurrent();
    }
}
