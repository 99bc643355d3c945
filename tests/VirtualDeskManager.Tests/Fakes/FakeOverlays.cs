/*
 * Test doubles for navigation, overlays, the drop-down console and window events. Each one records
 * its calls or state in public properties and returns OperationResult.Ok, so tests can assert what
 * the code under test asked for. FakeWindowEventService raises its events only when the test calls
 * Raise.
 */
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Events;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Tests.Fakes;

/// <summary>Desktop navigation that counts its switches.</summary>
public sealed class FakeDesktopNavigationService : IDesktopNavigationService
{
    /// <summary>
    /// Settable, so a test can report navigation as unsupported. The switch methods here do not
    /// read it.
    /// </summary>
    public bool IsSupported { get; set; } = true;

    public int Left { get; private set; }

    public int Right { get; private set; }

    /// <summary>
    /// Counts the call and always succeeds. The cancellation token is ignored.
    /// </summary>
    public Task<OperationResult> SwitchLeftAsync(CancellationToken cancellationToken = default)
    {
        Left++;
        return Task.FromResult(OperationResult.Ok());
    }

    public Task<OperationResult> SwitchRightAsync(CancellationToken cancellationToken = default)
    {
        Right++;
        return Task.FromResult(OperationResult.Ok());
    }
}

/// <summary>An overlay that opens and closes; serves as task view and desktop grid.</summary>
public sealed class FakeOverlay : ITaskViewService, IDesktopGridView
{
    /// <summary>
    /// Settable, so a test can start with the overlay open without counting a Show.
    /// </summary>
    public bool IsOpen { get; set; }

    public int Shown { get; private set; }

    public int Hidden { get; private set; }

    /// <summary>
    /// Counts every call, even when the overlay is already open.
    /// </summary>
    public OperationResult Show()
    {
        Shown++;
        IsOpen = true;
        return OperationResult.Ok();
    }

    public OperationResult Hide()
    {
        Hidden++;
        IsOpen = false;
        return OperationResult.Ok();
    }
}

/// <summary>A drop-down console with open and pinned state.</summary>
public sealed class FakeDropDownConsole : IDropDownConsole
{
    public bool IsOpen { get; set; }

    public bool IsPinned { get; set; }

    public OperationResult Show()
    {
        IsOpen = true;
        return OperationResult.Ok();
    }

    public OperationResult Hide()
    {
        IsOpen = false;
        return OperationResult.Ok();
    }

    /// <summary>
    /// Goes through Show and Hide, so the open state stays the only thing Toggle decides on.
    /// </summary>
    public OperationResult Toggle() => IsOpen ? Hide() : Show();

    /// <summary>
    /// Pinning is independent of whether the console is open.
    /// </summary>
    public OperationResult TogglePin()
    {
        IsPinned = !IsPinned;
        return OperationResult.Ok();
    }
}

/// <summary>Window events raised by the test.</summary>
public sealed class FakeWindowEventService : IWindowEventService
{
    public event EventHandler<WindowDetectedEventArgs>? WindowCreated;

    public event EventHandler<WindowDetectedEventArgs>? WindowShown;

    public event EventHandler<WindowDetectedEventArgs>? ForegroundWindowChanged;

    public event EventHandler<WindowDetectedEventArgs>? WindowDestroyed;

    public bool IsRunning { get; private set; }

    /// <summary>
    /// Start and Stop only flip IsRunning. Events are raised through Raise whether or not it is
    /// running.
    /// </summary>
    public void Start() => IsRunning = true;

    public void Stop() => IsRunning = false;

    /// <summary>
    /// The arguments take the window's handle. Any kind other than Created, Shown and
    /// ForegroundChanged raises WindowDestroyed.
    /// </summary>
    public void Raise(WindowEventKind kind, WindowInfo window)
    {
        var args = new WindowDetectedEventArgs(window.Handle, kind, window);
        var handler = kind switch
        {
            WindowEventKind.Created => WindowCreated,
            WindowEventKind.Shown => WindowShown,
            WindowEventKind.ForegroundChanged => ForegroundWindowChanged,
            _ => WindowDestroyed,
        };
        // The null-conditional call makes raising with no subscriber do nothing.
        handler?.Invoke(this, args);
    }
}
