/*
 * Lists the zone layout templates: none, columns, rows, grid, and priority on the left or right.
 */
namespace VirtualDeskManager.Core.Zones;

public enum ZoneTemplate
{
    None,
    Columns,
    Rows,
    Grid,
    PriorityLeft,
    PriorityRight
}
