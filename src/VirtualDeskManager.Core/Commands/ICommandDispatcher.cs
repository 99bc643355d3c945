/*
 * Contract that runs a command with its context asynchronously and reports through IsSupported
 * which command types it handles.
 */
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Commands;

public interface ICommandDispatcher
{
    Task<OperationResult> DispatchAsync(
        CommandDefinition command,
        CommandContext context,
        CancellationToken cancellationToken = default);

    bool IsSupported(CommandType type);
}
