/*
 * Lets an actor list tasks by optional status, read an overview, list audit entries by optional
 * task, and list outbox entries with or without processed ones. Each call takes the cancellation
 * token before an optional OperationContext, so callers may leave the context out.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface IOperationsService
{
    Task<IReadOnlyList<OperationsTaskResponse>> ListTasksAsync(
        string actorId,
        string? status,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<OperationsOverviewResponse> GetOverviewAsync(
        string actorId,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<IReadOnlyList<AuditResponse>> ListAuditAsync(
        string actorId,
        Guid? taskId,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<IReadOnlyList<OutboxResponse>> ListOutboxAsync(
        string actorId,
        bool includeProcessed,
        CancellationToken cancellationToken,
        OperationContext? context = null);
}
