/*
 * Contract for a grid view that shows, hides and reports whether it is open.
 */
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Abstractions;

public interface IDesktopGridView
{
    bool IsOpen { get; }

    OperationResult Show();

    OperationResult Hide();
}
