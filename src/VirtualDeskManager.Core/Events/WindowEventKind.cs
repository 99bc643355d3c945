/*
 * Matches the four events of the window event service: created, shown, foreground change and
 * destroyed.
 */
namespace VirtualDeskManager.Core.Events;

public enum WindowEventKind
{
    Created,
    Shown,
    ForegroundChanged,
    Destroyed
}
