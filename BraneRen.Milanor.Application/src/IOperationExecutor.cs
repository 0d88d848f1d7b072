/*
 * Wraps a caller's action, keyed by operation name, actor id, request hash and context, and
 * returns a result of the action's type.
 */
namespace BraneRen.Milanor.Application;

public interface IOperationExecutor
{
    Task<T> ExecuteAsync<T>(
        string operation,
        string actorId,
        string requestHash,
        OperationContext context,
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken);
}
