/*
 * Declares the operations automation contract: queueing review and precheck runs for a task,
 * reviewing a task directly, listing and resolving human action requests, prechecking a delivery,
 * and reading agent usage as a summary or a list of run details. Every member takes an
 * OperationContext as a required parameter.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface IOperationsAutomationService
{
    /// <summary>
    /// The two queue calls return an AgentRunRecord, while PrecheckDeliveryAsync returns a precheck
    /// response directly.
    /// </summary>
    Task<AgentRunRecord> QueueReviewAsync(Guid taskId, OperationContext context, CancellationToken cancellationToken);
    Task<AgentRunRecord> QueuePrecheckAsync(Guid taskId, OperationContext context, CancellationToken cancellationToken);

    Task<OperationsTaskReviewResponse> ReviewTaskAsync(
        OperationsTaskReviewRequest request,
        OperationContext context,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<HumanActionRequestResponse>> ListHumanActionsAsync(
        string? status,
        OperationContext context,
        CancellationToken cancellationToken);

    Task<HumanActionRequestResponse> ResolveHumanActionAsync(
        Guid id,
        ResolveHumanActionRequest request,
        OperationContext context,
        CancellationToken cancellationToken);

    Task<QualityPrecheckResponse> PrecheckDeliveryAsync(Guid taskId, OperationContext context, CancellationToken cancellationToken);

    Task<AgentUsageSummaryResponse> GetUsageSummaryAsync(
        OperationContext context,
        CancellationToken cancellationToken);

    /// <summary>
    /// actorId is nullable, and onlyUnassigned and limit are passed as given; the filtering is left
    /// to the implementation.
    /// </summary>
    Task<IReadOnlyList<AgentRunDetailResponse>> ListUsageAsync(
        OperationContext context,
        string? actorId,
        bool onlyUnassigned,
        int limit,
        CancellationToken cancellationToken);
}
