/*
 * Declares the task lifecycle contract, with each step returning a TaskResponse: creation and
 * updates, clarification and version confirmation, pending review, claiming and engagement,
 * assignment requests with approve, reject and release, winner picking, staged and final reward
 * settlement, delivery, precheck, acceptance, disputes, and closing or cancelling. Every member
 * except GetCandidateAsync, GetSupplierTaskAsync, ListMineAsync and ListAvailableAsync takes an
 * optional OperationContext last; those four require it.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface ITaskService
{
    /// <summary>
    /// Rework takes its details in a request object, with the task id passed separately, as in
    /// every call here that targets one task.
    /// </summary>
    Task<TaskResponse> RequestReworkAsync(
        Guid taskId,
        RequestReworkRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<TaskResponse> CreateAsync(CreateTaskRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> GetAsync(Guid taskId, CancellationToken cancellationToken, OperationContext? context = null);
    /// <summary>
    /// Unlike GetAsync, these two reads require the OperationContext instead of defaulting it to
    /// null.
    /// </summary>
    Task<TaskResponse> GetCandidateAsync(Guid taskId, CancellationToken cancellationToken, OperationContext context);
    Task<TaskResponse> GetSupplierTaskAsync(Guid taskId, CancellationToken cancellationToken, OperationContext context);
    Task<TaskResponse> StartClarificationAsync(
        Guid taskId,
        StartClarificationRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<TaskResponse> ConfirmVersionAsync(
        Guid taskId,
        ConfirmVersionRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<TaskResponse> UpdateAsync(Guid taskId, UpdateTaskRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> AssignSupplierAsync(Guid taskId, AssignSupplierRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    /// <summary>
    /// These three pending-review calls take a bare actor id instead of a request object, and the
    /// reject call adds an optional reason.
    /// </summary>
    Task<TaskResponse> MarkPendingReviewAsync(Guid taskId, string actorId, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> ApprovePendingReviewAsync(Guid taskId, string actorId, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> RejectPendingReviewAsync(Guid taskId, string actorId, string? reason, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> ClaimAsync(Guid taskId, ClaimTaskRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> ConfirmEngagementAsync(
        Guid taskId,
        ConfirmEngagementRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<TaskResponse> RequestAssignmentAsync(
        Guid taskId,
        RequestAssignmentRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    /// <summary>
    /// Approve, reject, release and winner picking each address one assignment within the task, so
    /// both ids must be supplied, each call with its own request type.
    /// </summary>
    Task<TaskResponse> ApproveAssignmentAsync(
        Guid taskId,
        Guid assignmentId,
        ApproveAssignmentRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<TaskResponse> RejectAssignmentAsync(
        Guid taskId,
        Guid assignmentId,
        RejectAssignmentRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<TaskResponse> ReleaseAssignmentAsync(
        Guid taskId,
        Guid assignmentId,
        ReleaseAssignmentRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<TaskResponse> PickWinnerAsync(
        Guid taskId,
        Guid assignmentId,
        PickWinnerRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    /// <summary>
    /// A reward stage is named by a string key on top of the task and assignment ids, while
    /// SettleRewardAsync below takes only the task id.
    /// </summary>
    Task<TaskResponse> ReleaseRewardStageAsync(
        Guid taskId,
        Guid assignmentId,
        string stageKey,
        ReleaseRewardStageRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task<TaskResponse> SettleRewardAsync(
        Guid taskId,
        SettleRewardRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    /// <summary>
    /// The two list reads take no filter parameters, require the context and return a list of
    /// responses.
    /// </summary>
    Task<IReadOnlyList<TaskResponse>> ListMineAsync(CancellationToken cancellationToken, OperationContext context);
    Task<IReadOnlyList<TaskResponse>> ListAvailableAsync(CancellationToken cancellationToken, OperationContext context);
    Task<TaskResponse> SubmitDeliveryAsync(Guid taskId, SubmitDeliveryRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> PrecheckAsync(Guid taskId, PrecheckTaskRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> AcceptAsync(Guid taskId, AcceptTaskRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    /// <summary>
    /// The dispute calls come as open, respond and resolve, each with its own request type.
    /// </summary>
    Task<TaskResponse> OpenDisputeAsync(Guid taskId, OpenDisputeRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> RespondToDisputeAsync(Guid taskId, RespondToDisputeRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> ResolveDisputeAsync(Guid taskId, ResolveDisputeRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> CloseAsync(Guid taskId, CloseTaskRequest request, CancellationToken cancellationToken, OperationContext? context = null);
    Task<TaskResponse> CancelAsync(Guid taskId, CancelTaskRequest request, CancellationToken cancellationToken, OperationContext? context = null);
}
