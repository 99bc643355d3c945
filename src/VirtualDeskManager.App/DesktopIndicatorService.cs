using System.Windows.Threading;
using VirtualDeskManager.App.Tray;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Events;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Events;

namespace VirtualDeskManager.App;

// Follows the current virtual desktop and shows its number and, where the
// desktop has one, its name on the tray icon.
//
// Two signals: the foreground-window event catches most switches, and the
// one-second timer is the backstop that runs unconditionally.
public sealed class DesktopIndicatorService : IDisposable
{
    private static readonly TimeSpan Backstop = TimeSpan.FromSeconds(1);

    private readonly IVirtualDesktopService _desktops;
    private readonly WinEventWindowEventService _windowEvents;
    private readonly TrayService _tray;
    private readonly Func<bool> _enabled;
    private readonly IAppLogger _logger;
    private readonly DispatcherTimer _timer;
    private readonly Dispatcher _dispatcher;
    private bool _disposed;
    /// <summary>
    /// Guid.Empty means nothing is shown; Clear relies on it to skip touching the tray when it is
    /// already cleared.
    /// </summary>
    private Guid _shown = Guid.Empty;

    public DesktopIndicatorService(Dispatcher dispatcher, IVirtualDesktopService desktops,
        WinEventWindowEventService windowEvents, TrayService tray, Func<bool> enabled,
        IAppLogger? logger = null)
    {
        _dispatcher = dispatcher;
        _desktops = desktops;
        _windowEvents = windowEvents;
        _tray = tray;
        _enabled = enabled;
        _logger = logger ?? NullAppLogger.Instance;

        // Background priority keeps the backstop behind input and rendering work.
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = Backstop };
        _timer.Tick += (_, _) => Refresh();
        _windowEvents.ForegroundWindowChanged += OnForegroundChanged;
    }

    public void Start()
    {
        _timer.Start();
        // One refresh right away, so the icon is correct before the first tick.
        Refresh();
    }

    public void Refresh()
    {
        if (_disposed)
        {
            return;
        }
        try
        {
            if (!_enabled())
            {
                Clear();
                return;
            }
            var current = _desktops.GetCurrentDesktop();
            if (current is null)
            {
                Clear();
                return;
            }
            _shown = current.Id;
            // A desktop without a name passes an empty string, so the icon shows the number alone.
            _tray.UpdateDesktop(current.Number, current.HasName ? current.Name : "");
        }
        catch (Exception ex)
        {
            // An indicator that cannot be read is not worth an error dialog:
            // the icon simply keeps what it has until the next refresh.
            _logger.Debug("NativeApiError", ("Where", "DesktopIndicatorService"), ("Error", ex.Message));
        }
    }

    private void Clear()
    {
        // Clearing only when something is shown avoids redrawing the tray once a second while the
        // indicator is switched off.
        if (_shown == Guid.Empty)
        {
            return;
        }
        _shown = Guid.Empty;
        _tray.ClearDesktop();
    }

    private void OnForegroundChanged(object? sender, WindowDetectedEventArgs e)
    {
        if (!_disposed)
        {
            // Dispatcher hop: the event arrives off the dispatcher thread, and
            // the tray icon is to be touched from the application's thread.
            _dispatcher.BeginInvoke((Action)Refresh);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Unsubscribing stops new hops being queued; one already queued returns early through the
        // disposed check in Refresh.
        _windowEvents.ForegroundWindowChanged -= OnForegroundChanged;
        _timer.Stop();
    }
}
