/*
 * Window display states of normal, minimized or maximized, the values taken by SetWindowState.
 */
namespace VirtualDeskManager.Core.Models;

public enum WindowVisualState
{
    Normal,
    Minimized,
    Maximized
}
