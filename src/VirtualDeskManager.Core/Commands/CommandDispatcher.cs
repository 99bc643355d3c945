/*
 * Keeps a map from each command type to one handler and turns every dispatch into an
 * OperationResult instead of letting exceptions escape. Handlers are added with Register before
 * dispatching. DispatchAsync rejects type None as a failure and reports a type with no handler as
 * not supported. Otherwise it awaits the handler and logs success at debug level, a failed result
 * as a warning and a thrown exception as an error.
 */
namespace VirtualDeskManager.Core.Commands;

using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;

/// <summary>
/// Routes a command to the handler that understands its type.
/// </summary>
public sealed class CommandDispatcher : ICommandDispatcher
{
    /// <summary>
    /// Holds one handler per type; registering a second handler for the same type replaces the
    /// first, because Register assigns through the indexer rather than Add.
    /// </summary>
    private readonly Dictionary<CommandType, ICommandHandler> _handlers = [];
    private readonly IAppLogger _logger;

    public CommandDispatcher(IAppLogger? logger = null)
    {
        _logger = logger ?? NullAppLogger.Instance;
    }

    public void Register(ICommandHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        foreach (var type in handler.SupportedTypes)
        {
            _handlers[type] = handler;
        }
    }

    /// <summary>
    /// True only when a handler is registered for the type and that handler also accepts it; the
    /// interface's default IsSupported returns true.
    /// </summary>
    public bool IsSupported(CommandType type) => _handlers.TryGetValue(type, out var handler) && handler.IsSupported(type);

    /// <inheritdoc />
    public async Task<OperationResult> DispatchAsync(
        CommandDefinition command, CommandContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (command.Type == CommandType.None)
        {
            var unknown = OperationResult.Fail("Unknown or missing command type.");
            _logger.Warn("CommandFailed", ("Command", command.ToString()), ("Status", unknown.Status));
            return unknown;
        }
        if (!_handlers.TryGetValue(command.Type, out var handler))
        {
            var missing = OperationResult.NotSupported($"'{command.Type}' is not available yet in this build.");
            _logger.Debug("CommandFailed", ("Command", command.Type), ("Source", context.Source), ("Status", missing.Status));
            return missing;
        }

        try
        {
            var result = await handler.ExecuteAsync(command, context, cancellationToken).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                _logger.Debug("CommandDispatched", ("Command", command.Type), ("Source", context.Source));
            }
            else
            {
                _logger.Warn("CommandFailed", result.Error ?? "",
                    ("Command", command.Type), ("Source", context.Source), ("Status", result.Status));
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a failed result and, unlike other exceptions, is not logged.
            return OperationResult.Fail("The command was cancelled.");
        }
        catch (Exception ex)
        {
            _logger.Error("CommandFailed", ex, ("Command", command.Type), ("Source", context.Source));
            return OperationResult.Fail(ex.Message);
        }
    }
}
