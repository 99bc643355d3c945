/*
 * Contract for switching desktops left or right asynchronously with cancellation; IsSupported lets
 * callers check availability before calling.
 */
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Abstractions;

public interface IDesktopNavigationService
{
    bool IsSupported { get; }

    Task<OperationResult> SwitchLeftAsync(CancellationToken cancellationToken = default);

    Task<OperationResult> SwitchRightAsync(CancellationToken cancellationToken = default);
}
