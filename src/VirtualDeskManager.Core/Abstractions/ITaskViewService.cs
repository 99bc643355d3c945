/*
 * Contract for showing and hiding task view and reporting whether it is open.
 */
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Abstractions;

public interface ITaskViewService
{
    bool IsOpen { get; }

    OperationResult Show();

    OperationResult Hide();
}
