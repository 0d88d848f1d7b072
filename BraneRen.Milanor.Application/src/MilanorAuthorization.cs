/*
 * Declares the shared authorization and actor vocabulary and the service contracts that the
 * application layer depends on. MilanorAction lists the operations that permission checks name:
 * the withdrawal-policy service passes ManageWithdrawalRules to IMilanorAuthorization. The role
 * and authentication-source enums identify callers. The interfaces separate actor storage
 * (IActorDirectory) from caller-facing actor operations (IActorService), agent-run and
 * human-action persistence (IAgentRunStore), audit recording (IAuditWriter) and assistant routing
 * and planning. The file contains no implementations, so behaviour such as not-found handling
 * belongs to the implementing classes.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

/// <summary>
/// Members have no explicit values, so each one's number is its position counting from 0
/// (CreateTask is 0, ManageWithdrawalRules is 28). Inserting or reordering members renumbers every
/// later member, which matters wherever these values are stored or compared as integers.
/// </summary>
public enum MilanorAction
{
    CreateTask,
    ViewTask,
    StartClarification,
    ConfirmVersion,
    UpdateTask,
    AssignSupplier,
    ClaimTask,
    ConfirmEngagement,
    SubmitDelivery,
    PrecheckDelivery,
    AcceptTask,
    OpenDispute,
    ResolveDispute,
    CloseTask,
    CancelTask,
    ViewOperations,
    ViewOperationsPage,
    ManageActors,
    ViewAudit,
    ViewBusinessAgentConfiguration,
    ManageBusinessAgentConfiguration,
    ManageAssignments,
    SettleReward,
    ReleaseAssignment,
    ManageSystemMessages,
    ReviewTask,
    RespondDispute,
    ManagePlatformRewards,
    ManageWithdrawalRules
}

/// <summary>
/// Values start at 1, so default(MilanorActorRole), which is 0, is not a named role.
/// </summary>
public enum MilanorActorRole { SuperAdmin = 1, Admin = 2, Operator = 3, User = 4 }

/// <summary>
/// LegacyPublic is given 0, so an uninitialized or default value of this enum reads as LegacyPublic
/// rather than as an invalid source.
/// </summary>
public enum MilanorAuthenticationSource
{
    LegacyPublic = 0,
    SynetraAccount = 1,
    OperationsPassword = 2,
    WeChatMiniProgram = 3
}

/// <summary>
/// Storage-level access to actors, their password hashes and their per-permission grants, keyed by
/// actorId. Unlike IActorService, it takes no calling actor or OperationContext.
/// </summary>
public interface IActorDirectory
{
    Task<string?> GetPasswordHashAsync(string actorId, CancellationToken cancellationToken);
    Task<IReadOnlyList<ActorPermissionRecord>> ListPermissionsAsync(
        string actorId,
        CancellationToken cancellationToken);
    /// <summary>
    /// Takes a single permission name plus a granted flag and the updating actor, and returns the
    /// resulting stored record.
    /// </summary>
    Task<ActorPermissionRecord> SetPermissionAsync(
        string actorId,
        string permission,
        bool granted,
        string updatedBy,
        CancellationToken cancellationToken);
    Task<MilanorActorRecord?> GetAsync(string actorId, CancellationToken cancellationToken);
    Task<IReadOnlyList<MilanorActorRecord>> ListAsync(CancellationToken cancellationToken);
    Task AddAsync(MilanorActorRecord actor, CancellationToken cancellationToken);
    Task UpdateAsync(MilanorActorRecord actor, CancellationToken cancellationToken);
    Task<bool> SetDisplayNameAsync(string actorId, string displayName, CancellationToken cancellationToken);
    Task<bool> SetAvatarFileAsync(string actorId, string? avatarFile, CancellationToken cancellationToken);
    Task<bool> SetAutoApproveApplicationsAsync(
        string actorId,
        bool autoApproveApplications,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<MilanorActorRecord>> ListByIdsAsync(
        IReadOnlyCollection<string> actorIds,
        CancellationToken cancellationToken);
    /// <summary>
    /// exceptActorId lets a caller check whether a name is taken while excluding one actor, such as
    /// the actor being renamed.
    /// </summary>
    Task<bool> IsDisplayNameTakenAsync(
        string displayName,
        string? exceptActorId,
        CancellationToken cancellationToken);
    /// <summary>
    /// Returns a list of descriptions rather than a bool, so a caller can report why an actor
    /// cannot be deleted before calling DeleteActorAsync.
    /// </summary>
    Task<IReadOnlyList<string>> DescribeDeletionBlockersAsync(
        string actorId,
        CancellationToken cancellationToken);
    Task DeleteActorAsync(string actorId, CancellationToken cancellationToken);
}

/// <summary>
/// Each method takes the calling actorId first and, for operations on another actor, a separate
/// targetActorId. The OperationContext is optional and defaults to null.
/// </summary>
public interface IActorService
{
    Task<IReadOnlyList<ActorResponse>> ListAsync(
        string actorId, CancellationToken cancellationToken, OperationContext? context = null);
    Task<IReadOnlyList<ActorSummaryResponse>> ListSummariesAsync(
        string actorId, CancellationToken cancellationToken, OperationContext? context = null);
    Task<ActorSummaryResponse> GetSummaryAsync(
        string actorId, string targetActorId, CancellationToken cancellationToken,
        OperationContext? context = null);
    Task<ActorResponse> CreateAsync(
        string actorId, CreateActorRequest request, CancellationToken cancellationToken,
        OperationContext? context = null);
    Task<ActorSummaryResponse> UpdateAsync(
        string actorId, string targetActorId, UpdateActorRequest request,
        CancellationToken cancellationToken, OperationContext? context = null);
    Task DeleteAsync(
        string actorId, string targetActorId, CancellationToken cancellationToken,
        OperationContext? context = null);
    Task ResetPasswordAsync(
        string actorId, string targetActorId, string password, CancellationToken cancellationToken,
        OperationContext? context = null);
}

/// <summary>
/// Agent runs are started with an input payload and later claimed by a lease owner for a lease
/// duration. Claims are filtered by agentType, and ClaimAsync can return null.
/// </summary>
public interface IAgentRunStore
{
    Task<AgentRunRecord> StartAsync(
        Guid? taskId,
        string agentType,
        string inputJson,
        string actorId,
        CancellationToken cancellationToken,
        AgentRunStartOptions? options = null);
    Task<AgentRunRecord?> GetAsync(
        Guid runId,
        string leaseOwner,
        CancellationToken cancellationToken);
    Task<AgentRunRecord?> ClaimAsync(
        string agentType,
        string leaseOwner,
        TimeSpan leaseDuration,
        CancellationToken cancellationToken);
    /// <summary>
    /// Takes the final status, the result payload and an optional failure text for a run.
    /// </summary>
    Task CompleteAsync(
        Guid runId,
        string status,
        string resultJson,
        string? failure,
        CancellationToken cancellationToken);
    Task RecordProposalAsync(
        Guid runId,
        string proposalType,
        string payloadJson,
        string status,
        CancellationToken cancellationToken);
    Task RecordUsageAsync(
        Guid runId,
        string provider,
        string model,
        int? inputTokens,
        int? outputTokens,
        long? latencyMs,
        string resultStatus,
        CancellationToken cancellationToken);
    /// <summary>
    /// Human actions may link to a task, to an agent run, or to neither, and can carry an optional
    /// expiry.
    /// </summary>
    Task<HumanActionRecord> CreateHumanActionAsync(
        Guid? taskId,
        Guid? agentRunId,
        string requestedBy,
        string actionType,
        string payloadJson,
        DateTimeOffset? expiresAt,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<HumanActionRecord>> ListHumanActionsAsync(
        string? status,
        CancellationToken cancellationToken);
    Task<HumanActionRecord> ResolveHumanActionAsync(
        Guid id,
        string actorId,
        string resultJson,
        bool complete,
        CancellationToken cancellationToken);
    /// <summary>
    /// Takes a previously returned resolution record rather than an id. The bool result reports
    /// whether the reopen took effect.
    /// </summary>
    Task<bool> ReopenHumanActionAsync(HumanActionRecord resolution, CancellationToken cancellationToken);
    Task<AgentUsageSummaryRecord> GetUsageSummaryAsync(CancellationToken cancellationToken);
    /// <summary>
    /// onlyUnassigned and limit narrow the usage listing alongside an optional actorId filter.
    /// </summary>
    Task<IReadOnlyList<AgentRunDetailRecord>> ListUsageAsync(
        string? actorId,
        bool onlyUnassigned,
        int limit,
        CancellationToken cancellationToken);
}

/// <summary>
/// The withdrawal-policy service writes one AuditRecord through WriteAsync for each successful rule
/// update. Calling ListAsync with a null taskId uses no task filter argument.
/// </summary>
public interface IAuditWriter
{
    Task WriteAsync(AuditRecord record, CancellationToken cancellationToken);
    Task<IReadOnlyList<AuditRecord>> ListAsync(Guid? taskId = null, CancellationToken cancellationToken = default);
}

public interface IAssistantIntentRouter
{
    Task<AssistantIntentResponse> RouteAsync(
        AssistantIntentRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);
}

/// <summary>
/// Unlike the intent router, this method and PrepareAsync require a non-null OperationContext, so
/// the available tools and plans are computed for a known caller.
/// </summary>
public interface IAssistantToolCatalogService
{
    Task<IReadOnlyList<AssistantToolDefinition>> GetAvailableAsync(
        OperationContext context,
        CancellationToken cancellationToken);
}

public interface IAssistantActionPlanService
{
    Task<AssistantActionPlanResponse> PrepareAsync(
        AssistantActionPlanRequest request,
        OperationContext context,
        CancellationToken cancellationToken);
}
