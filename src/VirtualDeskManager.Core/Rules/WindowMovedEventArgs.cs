/*
 * Pairs a window snapshot with a desktop. The constructor sets both once, with no null checks, and
 * they are exposed read-only.
 */
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Rules;

/// <summary>Raised when a managed window changes virtual desktop.</summary>
public sealed class WindowMovedEventArgs : EventArgs
{
    public WindowMovedEventArgs(WindowInfo window, VirtualDesktopInfo desktop)
    {
        Window = window;
        Desktop = desktop;
    }

    public WindowInfo Window { get; }

    public VirtualDesktopInfo Desktop { get; }
}
