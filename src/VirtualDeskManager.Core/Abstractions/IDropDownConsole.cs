/*
 * Contract for a drop-down console that shows, hides and toggles, and that can be pinned through
 * TogglePin.
 */
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Abstractions;

public interface IDropDownConsole
{
    bool IsOpen { get; }

    OperationResult Show();

    OperationResult Hide();

    OperationResult Toggle();

    bool IsPinned { get; }

    OperationResult TogglePin();
}
