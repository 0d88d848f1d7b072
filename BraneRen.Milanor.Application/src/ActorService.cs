/*
 * Manages accounts on top of an actor directory, a credential service, a task repository and an
 * audit writer. Read calls check ManageActors, then return mapped records or summaries. Each
 * change runs through the operation executor under an operation name and a hash of chosen request
 * fields. Inside that callback it rechecks ManageActors, applies the SuperAdmin rule through
 * EnsureMayManageRoleAsync, makes the change and writes an audit record. Summaries count tasks
 * from a task list and probe whether the actor may view operations.
 */
namespace BraneRen.Milanor.Application;

using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

/// <summary>
/// The operations console's account management: list, create, update, delete and reset passwords.
/// Every call needs ManageActors; only a SuperAdmin may create, change or remove a SuperAdmin.
/// </summary>
public sealed class ActorService : IActorService
{
    private readonly IActorDirectory _actorDirectory;
    private readonly IMilanorAuthorization _authorization;
    private readonly ICredentialService _credentialService;
    private readonly ITaskRepository _taskRepository;
    private readonly IAuditWriter _auditWriter;
    private readonly IOperationExecutor _operationExecutor;
    private readonly TimeProvider _timeProvider;

    public ActorService(
        IActorDirectory actorDirectory,
        IMilanorAuthorization authorization,
        ICredentialService credentialService,
        ITaskRepository taskRepository,
        IAuditWriter auditWriter,
        IOperationExecutor operationExecutor,
        TimeProvider timeProvider)
    {
        _actorDirectory = actorDirectory;
        _authorization = authorization;
        _credentialService = credentialService;
        _taskRepository = taskRepository;
        _auditWriter = auditWriter;
        _operationExecutor = operationExecutor;
        _timeProvider = timeProvider;
    }

    public async Task<IReadOnlyList<ActorResponse>> ListAsync(
        string actorId, CancellationToken cancellationToken, OperationContext? context = null)
    {
        await _authorization.EnsureAsync(actorId, MilanorAction.ManageActors, cancellationToken: cancellationToken);
        return (await _actorDirectory.ListAsync(cancellationToken)).Select(Map).ToArray();
    }

    public async Task<IReadOnlyList<ActorSummaryResponse>> ListSummariesAsync(
        string actorId, CancellationToken cancellationToken, OperationContext? context = null)
    {
        await _authorization.EnsureAsync(actorId, MilanorAction.ManageActors, cancellationToken: cancellationToken);
        // Tasks are listed once and shared by every summary, so any number of actors costs one
        // task query. The actors are then summarized one at a time, and each summary makes two
        // authorization checks.
        var tasks = await _taskRepository.ListAsync(cancellationToken: cancellationToken);
        var summaries = new List<ActorSummaryResponse>();
        foreach (var actor in await _actorDirectory.ListAsync(cancellationToken))
        {
            summaries.Add(await SummarizeAsync(actor, tasks, cancellationToken));
        }
        return summaries;
    }

    public async Task<ActorSummaryResponse> GetSummaryAsync(
        string actorId, string targetActorId, CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        await _authorization.EnsureAsync(actorId, MilanorAction.ManageActors, cancellationToken: cancellationToken);
        // Throws DomainValidationException when the target does not exist, before any task query.
        var target = await RequireAsync(targetActorId, cancellationToken);
        return await SummarizeAsync(target, await _taskRepository.ListAsync(cancellationToken: cancellationToken), cancellationToken);
    }

    public Task<ActorResponse> CreateAsync(
        string actorId, CreateActorRequest request, CancellationToken cancellationToken,
        OperationContext? context = null)
        => _operationExecutor.ExecuteAsync(
            "CreateActor",
            actorId,
            RequestHasher.Compute(new { request.ActorId, request.Role }),
            context!,
            async operationCancellationToken =>
            {
                await _authorization.EnsureAsync(actorId, MilanorAction.ManageActors, cancellationToken: operationCancellationToken);
                // Trims before measuring, and a null id becomes empty and fails. For example, "
                // ab  " trims to "ab", whose length of 2 is rejected, while "abc" passes.
                var targetId = request.ActorId?.Trim() ?? string.Empty;
                if (targetId.Length is < 3 or > 64)
                {
                    throw new DomainValidationException("用户编号需要 3 到 64 个字符。");
                }
                // The role is parsed and checked against the SuperAdmin rule before the duplicate
                // check, so an unknown or forbidden role is reported even when the id already
                // exists.
                var role = ParseRole(request.Role);
                await EnsureMayManageRoleAsync(actorId, role, operationCancellationToken);
                if (await _actorDirectory.GetAsync(targetId, operationCancellationToken) is not null)
                {
                    throw new DomainValidationException($"用户「{targetId}」已存在。");
                }
                // A new actor starts active, stamped with the current time from the TimeProvider
                // and with the caller as its creator.
                var actor = new MilanorActorRecord(targetId, role, true, _timeProvider.GetUtcNow(), actorId);
                await _actorDirectory.AddAsync(actor, operationCancellationToken);
                // The record is added first, so the password is set for an actor that already
                // exists in the directory.
                await _credentialService.SetPasswordAsync(targetId, request.Password, operationCancellationToken);
                await AuditAsync("ActorCreated", actorId, targetId, context, operationCancellationToken,
                    ("role", role.ToString()));
                return Map(actor);
            },
            cancellationToken);

    public Task<ActorSummaryResponse> UpdateAsync(
        string actorId, string targetActorId, UpdateActorRequest request,
        CancellationToken cancellationToken, OperationContext? context = null)
        => _operationExecutor.ExecuteAsync(
            "UpdateActor",
            actorId,
            RequestHasher.Compute(new { targetActorId, request.Role, request.IsActive }),
            context!,
            async operationCancellationToken =>
            {
                await _authorization.EnsureAsync(actorId, MilanorAction.ManageActors, cancellationToken: operationCancellationToken);
                var target = await RequireAsync(targetActorId, operationCancellationToken);
                // The SuperAdmin rule is applied to both the current and the requested role. A
                // non-SuperAdmin can neither demote a SuperAdmin nor promote anyone to SuperAdmin.
                await EnsureMayManageRoleAsync(actorId, target.Role, operationCancellationToken);
                // A null Role keeps the target's current role.
                var role = request.Role is null ? target.Role : ParseRole(request.Role);
                await EnsureMayManageRoleAsync(actorId, role, operationCancellationToken);
                // A caller may not deactivate or re-role themselves. IsActive of true or null and
                // an unchanged role still pass for self.
                if (string.Equals(actorId, target.Id, StringComparison.Ordinal)
                    && (request.IsActive == false || role != target.Role))
                {
                    throw new DomainValidationException("不能停用自己或修改自己的角色。");
                }
                // Copies the record with the new role. A null IsActive keeps the current value.
                var updated = target with { Role = role, IsActive = request.IsActive ?? target.IsActive };
                await _actorDirectory.UpdateAsync(updated, operationCancellationToken);
                await AuditAsync("ActorUpdated", actorId, target.Id, context, operationCancellationToken,
                    ("role", updated.Role.ToString()), ("isActive", updated.IsActive.ToString()));
                // Lists tasks again so that the returned summary reflects the updated record.
                return await SummarizeAsync(updated, await _taskRepository.ListAsync(cancellationToken: operationCancellationToken), operationCancellationToken);
            },
            cancellationToken);

    public Task DeleteAsync(
        string actorId, string targetActorId, CancellationToken cancellationToken,
        OperationContext? context = null)
        => _operationExecutor.ExecuteAsync(
            "DeleteActor",
            actorId,
            RequestHasher.Compute(new { targetActorId }),
            context!,
            async operationCancellationToken =>
            {
                await _authorization.EnsureAsync(actorId, MilanorAction.ManageActors, cancellationToken: operationCancellationToken);
                var target = await RequireAsync(targetActorId, operationCancellationToken);
                await EnsureMayManageRoleAsync(actorId, target.Role, operationCancellationToken);
                // The self-delete check comes after the SuperAdmin rule, so a non-SuperAdmin
                // deleting a SuperAdmin gets ForbiddenOperationException first.
                if (string.Equals(actorId, target.Id, StringComparison.Ordinal))
                {
                    throw new DomainValidationException("不能删除自己的账号。");
                }
                var blockers = await _actorDirectory.DescribeDeletionBlockersAsync(target.Id, operationCancellationToken);
                // Any blocker refuses the deletion. All blockers are joined with a full-width
                // semicolon into one message.
                if (blockers.Count > 0)
                {
                    throw new DomainValidationException($"暂时不能删除这个用户：{string.Join("；", blockers)}");
                }
                await _actorDirectory.DeleteActorAsync(target.Id, operationCancellationToken);
                await AuditAsync("ActorDeleted", actorId, target.Id, context, operationCancellationToken);
                // The true only gives the executor a result value; DeleteAsync exposes it as a
                // plain Task.
                return true;
            },
            cancellationToken);

    public Task ResetPasswordAsync(
        string actorId, string targetActorId, string password, CancellationToken cancellationToken,
        OperationContext? context = null)
        => _operationExecutor.ExecuteAsync(
            "ResetActorPassword",
            actorId,
            RequestHasher.Compute(new { targetActorId, password }),
            context!,
            async operationCancellationToken =>
            {
                await _authorization.EnsureAsync(actorId, MilanorAction.ManageActors, cancellationToken: operationCancellationToken);
                var target = await RequireAsync(targetActorId, operationCancellationToken);
                await EnsureMayManageRoleAsync(actorId, target.Role, operationCancellationToken);
                // The password is passed on unchanged; this method applies no length or content
                // check to it.
                await _credentialService.SetPasswordAsync(target.Id, password, operationCancellationToken);
                await AuditAsync("ActorPasswordReset", actorId, target.Id, context, operationCancellationToken);
                return true;
            },
            cancellationToken);

    private async Task<MilanorActorRecord> RequireAsync(string targetActorId, CancellationToken cancellationToken)
        => await _actorDirectory.GetAsync(targetActorId, cancellationToken)
            ?? throw new DomainValidationException($"用户「{targetActorId}」不存在。");

    /// <summary>
    /// Only a SuperAdmin role triggers a lookup of the caller. A caller missing from the directory
    /// has a null role, which is not SuperAdmin, so the call is forbidden. Any other role passes
    /// without a lookup.
    /// </summary>
    private async Task EnsureMayManageRoleAsync(string actorId, MilanorActorRole role, CancellationToken cancellationToken)
    {
        if (role == MilanorActorRole.SuperAdmin
            && (await _actorDirectory.GetAsync(actorId, cancellationToken))?.Role != MilanorActorRole.SuperAdmin)
        {
            throw new ForbiddenOperationException(actorId, MilanorAction.ManageActors);
        }
    }

    /// <summary>
    /// Trims the value and ignores case, so " superadmin " parses. IsDefined rejects numeric text
    /// such as "42" that TryParse alone would accept. Null fails to parse and is reported with an
    /// empty name.
    /// </summary>
    private static MilanorActorRole ParseRole(string? role)
        => Enum.TryParse(role?.Trim(), ignoreCase: true, out MilanorActorRole parsed) && Enum.IsDefined(parsed)
            ? parsed
            : throw new DomainValidationException($"未知的角色「{role}」。");

    private async Task<ActorSummaryResponse> SummarizeAsync(
        MilanorActorRecord actor, IReadOnlyList<MilanorTask> tasks, CancellationToken cancellationToken)
    {
        // An actor is involved in a task when they requested it or appear as the supplier of any
        // of its assignments.
        bool Involves(MilanorTask task) => string.Equals(task.RequesterId, actor.Id, StringComparison.Ordinal)
            || task.Assignments.Any(assignment => string.Equals(assignment.SupplierId, actor.Id, StringComparison.Ordinal));
        // Both view permissions must pass. ForbiddenOperationException turns the flag false, and
        // any other exception propagates out of the summary.
        var operationsAccess = true;
        try
        {
            await _authorization.EnsureAsync(actor.Id, MilanorAction.ViewOperationsPage, cancellationToken: cancellationToken);
            await _authorization.EnsureAsync(actor.Id, MilanorAction.ViewOperations, cancellationToken: cancellationToken);
        }
        catch (ForbiddenOperationException)
        {
            operationsAccess = false;
        }
        // Requested counts only tasks the actor requested. Active and finished count any involved
        // task. For example, an actor who requested an InProgress task and supplies a Closed one
        // gets requested 1, active 1 and finished 1.
        return new ActorSummaryResponse(
            actor.Id,
            actor.Role.ToString(),
            actor.IsActive,
            actor.CreatedAt,
            tasks.Count(task => string.Equals(task.RequesterId, actor.Id, StringComparison.Ordinal)),
            tasks.Count(task => Involves(task) && task.Status is MilanorTaskStatus.InProgress or MilanorTaskStatus.Disputed),
            tasks.Count(task => Involves(task) && task.Status is MilanorTaskStatus.Completed or MilanorTaskStatus.Closed),
            operationsAccess,
            actor.CreatedBy,
            actor.DisplayName);
    }

    private Task AuditAsync(
        string action, string actorId, string targetActorId, OperationContext? context,
        CancellationToken cancellationToken, params (string Key, string Value)[] details)
    {
        // targetActorId is written first and the details are applied after it, so a detail with
        // the same key would replace it.
        var data = new Dictionary<string, string> { ["targetActorId"] = targetActorId };
        foreach (var (key, value) in details)
        {
            data[key] = value;
        }
        // The request and idempotency ids come from the context and are null when no context is
        // given. The timestamp comes from the TimeProvider.
        return _auditWriter.WriteAsync(new AuditRecord(
            Guid.NewGuid(), action, actorId, null, context?.RequestId, context?.IdempotencyKey,
            _timeProvider.GetUtcNow(), data), cancellationToken);
    }

    /// <summary>
    /// Omits CreatedBy and DisplayName, which only the summary form carries.
    /// </summary>
    private static ActorResponse Map(MilanorActorRecord actor)
        => new(actor.Id, actor.Role.ToString(), actor.IsActive, actor.CreatedAt);
}
