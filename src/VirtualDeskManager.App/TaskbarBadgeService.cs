using System.Windows.Threading;
using VirtualDeskManager.App.Overlay;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Taskbar;
using VirtualDeskManager.Windows.Taskbar;

namespace VirtualDeskManager.App;

/// <summary>
/// Pinta el número del escritorio sobre los botones de la barra de tareas.
///
/// El escáner encuentra los botones, el resolvedor les da identidad, y una ventana transparente por monitor
/// dibuja encima. Si falla, simplemente no hay insignia.
/// </summary>
public sealed class TaskbarBadgeService : IDisposable
{
    // Cada cuánto se vuelve a medir la barra.
    private static readonly TimeSpan Refresh = TimeSpan.FromSeconds(1.5);

    private readonly Dispatcher _dispatcher;
    private readonly IWindowManager _windows;
    private readonly IVirtualDesktopService _desktops;
    private readonly Func<TaskbarBadgeSettings> _settings;
    private readonly IAppLogger _logger;
    private readonly TaskbarButtonScanner _scanner;
    private readonly AppIdResolver _resolver;
    private readonly Dictionary<int, TaskbarBadgeWindow> _layers = new();
    private readonly HashSet<int> _painted = new();
    private DispatcherTimer? _timer;
    private int _working;
    private bool _reported;
    private bool _started;
    private bool _disposed;

    public TaskbarBadgeService(Dispatcher dispatcher, IWindowManager windows,
        IVirtualDesktopService desktops, Func<TaskbarBadgeSettings> settings,
        IAppLogger? logger = null)
    {
        _dispatcher = dispatcher;
        _windows = windows;
        _desktops = desktops;
        _settings = settings;
        _logger = logger ?? NullAppLogger.Instance;
        _scanner = new TaskbarButtonScanner(_logger);
        _resolver = new AppIdResolver(_logger);
    }

    public void Apply()
    {
        var settings = _settings();
        settings.Normalise();

        if (settings.Enabled) Start();
        else Stop();
    }

    private void Start()
    {
        if (_started || _disposed) return;
        _started = true;

        // Background priority keeps the periodic measure behind input and rendering work on the
        // dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = Refresh };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();

        _logger.Info("TaskbarBadgesStarted");
        // Measures straight away instead of waiting for the first 1.5 second interval.
        Tick();
    }

    private void Stop()
    {
        if (!_started) return;
        _started = false;
        _reported = false;
        // Cleared so the first scan and each layer placement are logged again after the next
        // Start.
        _painted.Clear();

        _timer?.Stop();
        _timer = null;

        // Layers are only cleared here and kept for reuse on the next Start; they are closed only
        // in Dispose.
        foreach (var layer in _layers.Values)
            layer.Clear();

        _logger.Info("TaskbarBadgesStopped");
    }

    // La lista se calcula fuera del hilo de la interfaz y se pinta de vuelta en él; mientras una medida
    // está en curso, las siguientes se saltan para que no se encolen.
    private void Tick()
    {
        // Only a tick that moves _working from 0 to 1 proceeds; any other tick returns at once.
        if (Interlocked.CompareExchange(ref _working, 1, 0) != 0) return;

        Task.Run(() =>
        {
            try
            {
                var badges = Compute();
                _dispatcher.BeginInvoke(() => Paint(badges));
            }
            catch (Exception ex)
            {
                _logger.Error("NativeApiError", ex, ("Where", "Tick"));
            }
            finally
            {
                // Reset in finally so a failing Compute cannot block every later tick. Paint is
                // only queued at this point, so the next measure may start before it runs.
                Interlocked.Exchange(ref _working, 0);
            }
        });
    }

    private IReadOnlyList<PlacedBadge> Compute()
    {
        var settings = _settings();

        var buttons = _scanner.Scan();
        if (buttons.Count == 0) return Array.Empty<PlacedBadge>();

        // Read before the scan, because _reported is set further down.
        var firstScan = !_reported;
        var byId = _desktops.GetDesktops().ToDictionary(d => d.Id, d => d.Number);
        // 0 when the current desktop is unknown; it goes to the policy unchanged.
        var currentNumber = _desktops.GetCurrentDesktop()?.Number ?? 0;

        // Con qué escritorios tiene ventanas cada aplicación.
        var perApp = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        var pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processesWithWindows = new HashSet<uint>();

        foreach (var window in _windows.GetTopLevelWindows())
        {
            // Added before the visibility check so Forget receives every process that still has a
            // window, hidden ones included.
            processesWithWindows.Add(window.ProcessId);
            if (!window.IsVisible) continue;

            var appId = _resolver.Resolve(window.Handle, window.ProcessId, window.ExecutablePath);
            if (string.IsNullOrEmpty(appId)) continue;

            // Fijada: aparece en todos los escritorios, así que no aporta número y cuenta aparte.
            if (_desktops.IsWindowPinned(window.Handle) == true)
            {
                pinned.Add(appId);
                continue;
            }

            var desktopId = window.VirtualDesktopId ?? _desktops.GetWindowDesktopId(window.Handle);
            // Windows whose desktop is not in the enumerated list add no number.
            if (desktopId is null || !byId.TryGetValue(desktopId.Value, out var number)) continue;

            if (!perApp.TryGetValue(appId, out var list))
                perApp[appId] = list = new List<int>();
            // One entry per window, so the same number can appear several times.
            list.Add(number);
        }

        _resolver.Forget(processesWithWindows);

        var badges = new List<PlacedBadge>();
        foreach (var button in buttons)
        {
            // A button with no matching visible windows gets an empty list; whether it still shows
            // a badge is left to the policy.
            perApp.TryGetValue(button.AppId, out var list);
            var badge = TaskbarBadgePolicy.For(
                list ?? (IReadOnlyList<int>)Array.Empty<int>(),
                pinned.Contains(button.AppId),
                currentNumber, settings);

            if (badge.ShouldShow)
                badges.Add(new PlacedBadge(badge.Text, TaskbarBadgeLayout.Place(button.Bounds, settings)));
        }

        // Una sola vez por arranque del servicio.
        if (firstScan)
        {
            _reported = true;
            _logger.Info("TaskbarBadgesFirstScan",
                ("Buttons", buttons.Count), ("Badges", badges.Count), ("Desktop", currentNumber));
        }

        return badges;
    }

    private void Paint(IReadOnlyList<PlacedBadge> badges)
    {
        // Puede llegar un Paint ya encolado después de Stop o Dispose.
        if (!_started) return;
        var settings = _settings();
        var monitors = _windows.GetMonitors();

        // Qué insignia va en cada monitor.
        var perMonitor = new Dictionary<int, List<PlacedBadge>>();
        foreach (var badge in badges)
        {
            var monitor = MonitorOf(badge.Bounds, monitors);
            if (!perMonitor.TryGetValue(monitor, out var list))
                perMonitor[monitor] = list = new List<PlacedBadge>();
            list.Add(badge);
        }

        // Las capas de monitores que ya no tienen nada salen de la pantalla.
        foreach (var number in _layers.Keys.Where(m => !perMonitor.ContainsKey(m)).ToList())
            _layers[number].Clear();

        foreach (var (number, list) in perMonitor)
        {
            if (!_layers.TryGetValue(number, out var layer))
                _layers[number] = layer = new TaskbarBadgeWindow(_windows);

            // El área de la capa cubre todas las insignias de ese monitor; dibujarlas en una sola superficie
            // evita una ventana por botón.
            var area = Union(list);
            layer.Draw(area, list, settings);

            // Una sola vez por monitor hasta el siguiente Stop: Draw se llama en cada medida.
            if (_painted.Add(number))
                _logger.Info("TaskbarBadgeLayerPlaced",
                    ("Monitor", number), ("Badges", list.Count),
                    ("Area", $"{area.X},{area.Y} {area.Width}x{area.Height}"), ("Visible", layer.IsVisible));
        }
    }

    /// <summary>Rectángulo que cubre varias insignias.</summary>
    private static WindowBounds Union(IReadOnlyList<PlacedBadge> badges)
    {
        var left = badges.Min(b => b.Bounds.X);
        var top = badges.Min(b => b.Bounds.Y);
        var right = badges.Max(b => b.Bounds.Right);
        var bottom = badges.Max(b => b.Bounds.Bottom);
        // Badges at (10,0,20x20) and (50,5,20x20) give left 10, top 0, right 70, bottom 25, so the
        // area is 10,0 60x25.
        return new WindowBounds(left, top, right - left, bottom - top);
    }

    private static int MonitorOf(WindowBounds bounds, IReadOnlyList<MonitorInfo> monitors)
    {
        // A badge belongs to the monitor that holds its centre point. Right and bottom edges are
        // exclusive, so a point on a shared edge goes to one monitor only.
        var x = bounds.X + bounds.Width / 2;
        var y = bounds.Y + bounds.Height / 2;
        foreach (var monitor in monitors)
        {
            if (x >= monitor.Bounds.X && x < monitor.Bounds.Right &&
                y >= monitor.Bounds.Y && y < monitor.Bounds.Bottom)
                return monitor.Number;
        }
        // A badge outside every monitor is grouped under monitor number 0.
        return 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop runs first so any Paint still queued finds _started false and does not touch the
        // closed layers.
        Stop();
        foreach (var layer in _layers.Values)
            layer.Close();
        _layers.Clear();
    }
}
