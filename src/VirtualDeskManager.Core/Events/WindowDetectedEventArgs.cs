/*
 * Carries one detected window event to handlers: the window handle, the kind of event and the
 * window's details.
 */
namespace VirtualDeskManager.Core.Events;

using VirtualDeskManager.Core.Models;

public sealed class WindowDetectedEventArgs : EventArgs {
    public WindowDetectedEventArgs(nint handle, WindowEventKind kind, WindowInfo window) {
        Handle = handle;
        Kind = kind;
        Window = window;
        // Taken at construction, so it records when these arguments were created.
        TimestampUtc = DateTimeOffset.UtcNow;
    }

    public nint Handle { get; }

    public WindowEventKind Kind { get; }

    public WindowInfo Window { get; }

    public DateTimeOffset TimestampUtc { get; }
}
