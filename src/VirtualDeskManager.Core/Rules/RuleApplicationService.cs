using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Events;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Rules;

/// <summary>
/// Applies matching rules to windows as they appear, and to every open window on request.
/// </summary>
public sealed class RuleApplicationService : IDisposable
{
    private readonly IRuleEngine _engine;
    private readonly IWindowManager _windows;
    private readonly IVirtualDesktopService _desktops;
    private readonly IWindowEventService _events;

    /// <summary>
    /// Keeps the same actions from being applied to one window again while they are still in
    /// progress.
    /// </summary>
    private readonly WindowActionGuard _guard;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Windows from this process are never handled.
    /// </summary>
    private readonly uint _ownProcessId;
    private bool _subscribed;
    private bool _disposed;

    /// <summary>
    /// Set while rules are being applied to what is <i>already open</i> rather than something
    /// that has just appeared.
    /// </summary>
    private bool _applyingToExistingWindows;

    /// <summary>
    /// Handles already known, so that only a window not seen before counts as new.
    /// </summary>
    private readonly HashSet<nint> _seen = [];

    public RuleApplicationService(
        IRuleEngine engine,
        IWindowManager windows,
        IVirtualDesktopService desktops,
        IWindowEventService events,
        uint ownProcessId,
        IAppLogger? logger = null,
        WindowActionGuard? guard = null)
    {
        _engine = engine;
        _windows = windows;
        _desktops = desktops;
        _events = events;
        _ownProcessId = ownProcessId;
        _logger = logger ?? NullAppLogger.Instance;
        _guard = guard ?? new WindowActionGuard();
    }

    /// <summary>
    /// Pauses application without unsubscribing: resuming must be instant, and re-listing every
    /// window to catch up would re-run rules that already did their work.
    /// </summary>
    public bool Paused { get; set; }

    /// <summary>
    /// A rule moved a window to a desktop other than the current one. A handler that throws is
    /// logged rather than left to break rule application.
    /// </summary>
    public event EventHandler<WindowMovedEventArgs>? WindowMovedToAnotherDesktop;

    public void Start()
    {
        if (_subscribed)
        {
            return;
        }

        // Seed the already-open windows as known, otherwise the moment this subscribes it reads
        // every existing window as *new* and reacts to all of them at once.
        Remember();

        _events.WindowCreated += OnWindowEvent;
        _events.WindowShown += OnWindowEvent;
        _events.ForegroundWindowChanged += OnWindowEvent;
        _events.WindowDestroyed += OnWindowDestroyed;
        _subscribed = true;
    }

    private void Remember()
    {
        try
        {
            foreach (var window in _windows.GetTopLevelWindows())
            {
                _seen.Add(window.Handle);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("RuleFailed", ex, ("Where", "Remember"));
        }
    }

    public void Stop()
    {
        if (!_subscribed)
        {
            return;
        }

        _events.WindowCreated -= OnWindowEvent;
        _events.WindowShown -= OnWindowEvent;
        _events.ForegroundWindowChanged -= OnWindowEvent;
        _events.WindowDestroyed -= OnWindowDestroyed;
        _subscribed = false;

        // Both sets are cleared so a later Start seeds again from scratch rather than trusting
        // stale handles.
        _guard.Clear();
        _seen.Clear();
    }

    /// <summary>Walks every open window and applies matching rules.</summary>
    public void ApplyToExistingWindows()
    {
        // Reuse handling and move announcements both read this flag; the finally resets it even
        // when a window throws.
        _applyingToExistingWindows = true;
        try
        {
            foreach (var window in _windows.GetTopLevelWindows())
            {
                // Windows walked here are marked seen so a later event for them is not taken as
                // new.
                _seen.Add(window.Handle);
                Apply(window, isNewWindow: false);
            }
        }
        finally
        {
            _applyingToExistingWindows = false;
        }
    }

    private void OnWindowDestroyed(object? sender, WindowDetectedEventArgs e)
    {
        _guard.Forget(e.Handle);

        // Dropped so a handle Windows has recycled is not mistaken for a window it has seen.
        _seen.Remove(e.Handle);
    }

    private void OnWindowEvent(object? sender, WindowDetectedEventArgs e)
    {
        if (e.Window is null)
        {
            return;
        }

        // New means not seen before, and appearing by being created or shown.
        var isNew = _seen.Add(e.Window.Handle) && e.Kind is WindowEventKind.Created or WindowEventKind.Shown;
        Apply(e.Window, isNew);
    }

    private void Apply(WindowInfo window, bool isNewWindow)
    {
        // Checked here as well as by unsubscribing, because ApplyToExistingWindows calls Apply
        // directly.
        if (Paused || _disposed)
        {
            return;
        }

        if (window.ProcessId == _ownProcessId)
        {
            // Never touch our own windows.
            return;
        }

        RuleEvaluationResult evaluation;
        try
        {
            evaluation = _engine.Evaluate(window);
        }
        catch (Exception ex)
        {
            _logger.Error("RuleFailed", ex, ("Window", window.Handle), ("Process", window.ProcessName));
            return;
        }

        if (!evaluation.HasActions)
        {
            return;
        }

        // Only a window that has just appeared can be a second instance of something already open.
        if (isNewWindow && !_applyingToExistingWindows && evaluation.Actions.NewInstance != true)
        {
            if (TryReuseExistingWindow(window, evaluation))
            {
                return;
            }
        }

        var signature = evaluation.Actions.ComputeSignature();

        // Atomic: checking and then beginning separately would let two events on the same
        // window that land ~1 ms apart both get through, and both undo the other's move.
        if (!_guard.TryBegin(window.Handle, signature))
        {
            _logger.Trace("RuleSkipped",
                ("Window", window.Handle), ("Process", window.ProcessName), ("Reason", "debounced"));
            return;
        }

        try
        {
            _logger.Debug("RuleMatched",
                ("Window", window.Handle), ("Process", window.ProcessName),
                ("Rules", string.Join(", ", evaluation.MatchedRules.Select(r => r.Name))));

            ApplyActions(window, evaluation);
        }
        catch (Exception ex)
        {
            _logger.Error("RuleFailed", ex, ("Window", window.Handle), ("Process", window.ProcessName));
        }
        finally
        {
            _guard.End(window.Handle);
        }
    }

    /// <summary>
    /// A new window of a program that already has another window open.
    ///
    /// When the rule asks to reuse the existing window, the user is taken to that window's
    /// desktop, it is activated and the duplicate is closed. Otherwise the duplicate is moved to
    /// the desktop the existing window is on, unless that is the current desktop.
    ///
    /// False when there is nothing to defer to, which leaves the window to the ordinary rules.
    /// </summary>
    private bool TryReuseExistingWindow(WindowInfo duplicate, RuleEvaluationResult evaluation)
    {
        var existing = FindExistingWindow(duplicate);

        if (existing is null)
        {
            return false;
        }

        _logger.Trace("RuleSkipped", ("Action", "ReuseExistingWindow"),
            ("Process", duplicate.ProcessName), ("AlreadyOpenAs", existing.HandleText));

        var target = _desktops.GetWindowDesktopId(existing.Handle);
        // Null here is taken to mean the existing window's desktop is not known.
        if (target is not Guid desktopId)
        {
            // Never guessed: a wrong desktop is worse than a window left wherever it landed.
            _logger.Info("RuleSkipped", ("Action", "ReuseExistingWindow"), ("Process", duplicate.ProcessName),
                ("Why", "ExistingWindowHasNoDesktop"));
            return false;
        }

        // The desktop the already-open window is on.
        var current = _desktops.GetCurrentDesktop();
        var destination = _desktops.GetDesktops().FirstOrDefault(d => d.Id == desktopId);

        if (evaluation.Actions.ReuseExistingWindow == true)
        {
            // Switching is skipped when the user already looks at that desktop; the switch result
            // is only logged and does not stop activation or closing.
            var switched = current?.Id == desktopId ? OperationResult.Ok() : _desktops.SwitchToDesktop(desktopId);

            // Activated as well as switched to: a window that is visible but not focused reads
            // as "nothing happened".
            _windows.ActivateWindow(existing.Handle);
            // The duplicate is closed and true is returned whatever the close status, so ordinary
            // rules never run for it.
            var closed = _windows.CloseWindow(duplicate.Handle);

            _logger.Info("RuleExecuted",
                ("Rule", RuleBehind(evaluation, nameof(WindowActions.ReuseExistingWindow))),
                ("Action", "GoToExistingWindow"), ("Process", duplicate.ProcessName),
                ("Desktop", destination?.Number), ("KeptOpen", existing.HandleText),
                ("Closed", duplicate.HandleText), ("Switched", switched.Status), ("Result", closed.Status));

            return true;
        }

        // Already on the current desktop: nothing to move.
        if (current is not null && current.Id == desktopId)
        {
            _logger.Info("RuleSkipped", ("Rule", RuleBehind(evaluation, nameof(WindowActions.Desktop))),
                ("Action", "ReuseExistingWindow"), ("Process", duplicate.ProcessName),
                ("Why", "AlreadyOnThatDesktop"));
            return false;
        }

        var moved = _desktops.MoveWindowToDesktop(duplicate.Handle, desktopId);
        _logger.Info("RuleExecuted",
            ("Rule", RuleBehind(evaluation, nameof(WindowActions.ReuseExistingWindow))),
            ("Action", "ReuseExistingWindow"), ("Process", duplicate.ProcessName),
            ("AlreadyOpenAs", existing.HandleText), ("Moved", duplicate.HandleText), ("Result", moved.Status));

        // A failed move falls back to the ordinary rules for this window.
        if (!moved.IsSuccess)
        {
            return false;
        }

        if (destination is not null)
        {
            AnnounceMove(duplicate, destination);
        }

        return true;
    }

    /// <summary>
    /// Any other window of the <em>same program</em> - the thing that already exists which the
    /// duplicate would otherwise be second to. Never one of our own windows.
    /// </summary>
    private WindowInfo? FindExistingWindow(WindowInfo duplicate)
    {
        // A window with no process name cannot be matched to another, so no reuse is tried.
        if (duplicate.ProcessName.Length == 0)
        {
            return null;
        }

        WindowInfo? best = null;

        foreach (var window in _windows.GetTopLevelWindows())
        {
            if (window.Handle == duplicate.Handle || window.ProcessId == _ownProcessId)
            {
                continue;
            }

            if (!string.Equals(window.ProcessName, duplicate.ProcessName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A window that is not minimised is preferred over one that is.
            if (best is null || (best.IsMinimized && !window.IsMinimized))
            {
                best = window;
            }
        }

        return best;
    }

    private void ApplyActions(WindowInfo window, RuleEvaluationResult evaluation)
    {
        var actions = evaluation.Actions;

        // Each step is skipped when the window already has the wanted state, so applying the same
        // rules twice changes nothing more.
        if (actions.AlwaysOnTop is bool onTop && onTop != window.IsTopMost)
        {
            Report(nameof(WindowActions.AlwaysOnTop), window, actions, _windows.SetAlwaysOnTop(window.Handle, onTop));
        }

        if (actions.Maximized is bool maximize && maximize != window.IsMaximized)
        {
            var state = maximize ? WindowVisualState.Maximized : WindowVisualState.Normal;
            Report(nameof(WindowActions.Maximized), window, actions, _windows.SetWindowState(window.Handle, state));
        }

        // Before Desktop on purpose: a size or a monitor change made *after* the move is what
        // makes the move look as though it put the window somewhere it does not belong.
        if (actions.Bounds is { } bounds && bounds != window.Bounds)
        {
            Report(nameof(WindowActions.Bounds), window, actions,
                _windows.MoveWindow(window.Handle, bounds.X, bounds.Y, bounds.Width, bounds.Height));
        }

        // With a single monitor a monitor rule is skipped silently, without logging.
        if (actions.Monitor is int monitor && _windows.GetMonitors().Count > 1)
        {
            Report(nameof(WindowActions.Monitor), window, actions, _windows.MoveWindowToMonitor(window.Handle, monitor));
        }

        // Unpinning goes before the desktop move and pinning after it, so a rule that names both
        // a desktop and pinning takes the window to that desktop first.
        if (actions.PinWindow is false)
        {
            Report(nameof(WindowActions.PinWindow), window, actions, Pin(window, false));
        }

        // A window that stays everywhere is not moved, so it keeps its pin instead of being tied
        // to one desktop.
        if (actions.Desktop is not null && !StaysEverywhere(window, actions))
        {
            Report(nameof(WindowActions.Desktop), window, actions, MoveToDesktop(window, actions.Desktop));
        }

        if (actions.PinWindow is true)
        {
            Report(nameof(WindowActions.PinWindow), window, actions, Pin(window, true));
        }

        if (actions.PinApplication is { } app)
        {
            Report(nameof(WindowActions.PinApplication), window, actions, PinApp(window, app));
        }
    }

    private OperationResult MoveToDesktop(WindowInfo window, string desktop)
    {
        // Both capabilities are needed: resolving a name or number means listing desktops before
        // moving.
        if (!_desktops.Capabilities.CanMoveWindow || !_desktops.Capabilities.CanEnumerateDesktops)
        {
            return OperationResult.NotSupported(
                $"The '{_desktops.BackendName}' backend cannot move windows between desktops.");
        }

        var target = DesktopResolver.Resolve(desktop, _desktops.GetDesktops());
        if (target is null)
        {
            return OperationResult.Fail($"There is no desktop called '{desktop}'.");
        }

        // A pinned window must not be sent back to a desktop it opted out of on purpose.
        if (_desktops.IsWindowPinned(window.Handle) == true)
        {
            return OperationResult.Ok();
        }

        // Already there: nothing to do.
        var currentId = _desktops.GetWindowDesktopId(window.Handle);
        // Null current desktop is treated as not there yet, so the move is attempted.
        if (currentId is Guid id && id == target.Id)
        {
            return OperationResult.Ok();
        }

        var result = _desktops.MoveWindowToDesktop(window.Handle, target.Id);
        if (result.IsSuccess)
        {
            AnnounceMove(window, target);
        }
        return result;
    }

    /// <summary>Which rule a property's winner came from, for the log.</summary>
    private static string RuleBehind(RuleEvaluationResult evaluation, string property) =>
        evaluation.Actions.Sources.TryGetValue(property, out var name) ? name : "?";

    private void AnnounceMove(WindowInfo window, VirtualDesktopInfo target)
    {
        if (_applyingToExistingWindows || WindowMovedToAnotherDesktop is null)
        {
            // Putting already-open windows where their rules want them is not news.
            return;
        }

        // A null current desktop never equals the target id, so the move is announced.
        var current = _desktops.GetCurrentDesktop()?.Id;
        if (current == target.Id)
        {
            // The window stayed on the desktop the user is looking at, so nothing is announced.
            return;
        }

        try
        {
            WindowMovedToAnotherDesktop(this, new WindowMovedEventArgs(window, target));
        }
        catch (Exception ex)
        {
            // A notification handler must not be able to break rule application.
            _logger.Error("RuleFailed", ex, ("Where", "AnnounceMove"));
        }
    }

    /// <summary>
    /// Whether the desktop rule leaves such a window alone: a window the rule pins, and that is
    /// already pinned, stays on every desktop.
    /// </summary>
    private bool StaysEverywhere(WindowInfo window, ResolvedWindowActions actions)
    {
        if (actions.PinWindow == true && _desktops.IsWindowPinned(window.Handle) == true)
        {
            return true;
        }

        return actions.PinApplication == true && _desktops.IsApplicationPinned(window.Handle) == true;
    }

    /// <summary>Compared against the current state first: pinning an already-pinned window is a no-op that some platforms still report as a change.</summary>
    private OperationResult Pin(WindowInfo window, bool pinned)
    {
        if (!_desktops.Capabilities.CanPinWindow)
        {
            return OperationResult.NotSupported($"The '{_desktops.BackendName}' backend cannot pin windows.");
        }

        // A null pin state never equals the requested bool, so the set call still runs when the
        // state is unknown.
        if (_desktops.IsWindowPinned(window.Handle) == pinned)
        {
            return OperationResult.Ok();
        }

        return _desktops.SetWindowPinned(window.Handle, pinned);
    }

    private OperationResult PinApp(WindowInfo window, bool pinned)
    {
        if (!_desktops.Capabilities.CanPinApplication)
        {
            return OperationResult.NotSupported($"The '{_desktops.BackendName}' backend cannot pin whole applications.");
        }

        if (_desktops.IsApplicationPinned(window.Handle) == pinned)
        {
            return OperationResult.Ok();
        }

        return _desktops.SetApplicationPinned(window.Handle, pinned);
    }

    /// <summary>
    /// Logs the outcome of one action: a success as executed, a failure at a level that depends
    /// on its status.
    /// </summary>
    private void Report(string action, WindowInfo window, ResolvedWindowActions actions, OperationResult result)
    {
        // Keyed by the nameof values ApplyActions passes, which must match the keys the engine
        // fills.
        actions.Sources.TryGetValue(action, out var rule);

        if (result.IsSuccess)
        {
            _logger.Info("RuleExecuted",
                ("Rule", rule ?? "?"), ("Action", action), ("Window", window.Handle), ("Process", window.ProcessName));
            return;
        }

        // Unsupported and InvalidWindow are expected, so they log at a lower level than other failures.
        var level = result.Status is OperationStatus.Unsupported or OperationStatus.InvalidWindow
            ? LogLevel.Warning : LogLevel.Error;

        _logger.Log(level, "RuleFailed", result.Error,
            properties: [("Rule", rule ?? "?"), ("Action", action), ("Status", result.Status),
                     ("Window", window.Handle), ("Process", window.ProcessName)]);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Stop runs before the flag is set, so events arriving meanwhile still pass the disposed
        // check until unsubscribed.
        Stop();
        _disposed = true;
    }
}
