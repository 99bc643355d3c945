namespace VirtualDeskManager.Core.Commands;

using VirtualDeskManager.Core.Models;

/// <summary>
/// Carries out one aspect of application behaviour. Each feature is expected to live in its own handler.
/// </summary>
public interface ICommandHandler
{
    /// <summary>The command types this handler is able to perform.</summary>
    IReadOnlyCollection<CommandType> SupportedTypes { get; }

    /// <summary>Whether the handler can carry out a particular command type. Defaults to true.</summary>
    bool IsSupported(CommandType type) => true;

    /// <summary>Perform the command.</summary>
    Task<OperationResult> ExecuteAsync(CommandDefinition command, CommandContext context, CancellationToken cancellationToken = default);
}
