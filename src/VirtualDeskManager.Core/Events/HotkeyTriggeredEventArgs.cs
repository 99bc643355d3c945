/*
 * Carries a triggered hotkey to event handlers, stamped with the UTC time at which these arguments
 * were constructed.
 */
namespace VirtualDeskManager.Core.Events;

using VirtualDeskManager.Core.Models;

public sealed class HotkeyTriggeredEventArgs : EventArgs {
    public HotkeyTriggeredEventArgs(HotkeyDefinition hotkey) {
        Hotkey = hotkey;
        TimestampUtc = DateTimeOffset.UtcNow;
    }

    public HotkeyDefinition Hotkey { get; }

    public DateTimeOffset TimestampUtc { get; }
}
