/*
 * Selects which one of the four corners a badge sits in.
 */
namespace VirtualDeskManager.Core.Configuration;

public enum BadgeCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}
