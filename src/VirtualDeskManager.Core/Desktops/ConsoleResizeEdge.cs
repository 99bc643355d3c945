/*
 * Names the left, right and bottom edges and the two bottom corners from which a resize can start.
 */
namespace VirtualDeskManager.Core.Desktops;

public enum ConsoleResizeEdge
{
    Left,
    Right,
    Bottom,
    BottomLeft,
    BottomRight
}
