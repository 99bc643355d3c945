/*
 * Contract for a service that is started and stopped and raises events when windows are created,
 * shown, destroyed or become foreground.
 */
using VirtualDeskManager.Core.Events;

namespace VirtualDeskManager.Core.Abstractions;

public interface IWindowEventService
{
    event EventHandler<WindowDetectedEventArgs>? WindowCreated;

    event EventHandler<WindowDetectedEventArgs>? WindowShown;

    event EventHandler<WindowDetectedEventArgs>? ForegroundWindowChanged;

    event EventHandler<WindowDetectedEventArgs>? WindowDestroyed;

    bool IsRunning { get; }

    void Start();

    void Stop();
}
