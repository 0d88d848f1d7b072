/*
 * Lets an actor holding ManageActors list or change another actor's permissions. SetAsync passes
 * the executor an operation name, the acting actor, a hash of the target, permission and flag, and
 * the optional context. The delegate it supplies checks authorization and loads both actors. It
 * then applies role rules, stores the change through the actor directory and finally writes an
 * audit entry.
 */
namespace BraneRen.Milanor.Application;

using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

public sealed class PermissionService : IPermissionService
{
    private readonly IActorDirectory _actorDirectory;
    private readonly IMilanorAuthorization _authorization;
    private readonly IAuditWriter _auditWriter;
    private readonly IOperationExecutor _operationExecutor;
    private readonly TimeProvider _timeProvider;

    public PermissionService(
        IActorDirectory actorDirectory,
        IMilanorAuthorization authorization,
        IAuditWriter auditWriter,
        IOperationExecutor operationExecutor,
        TimeProvider timeProvider)
    {
        _actorDirectory = actorDirectory;
        _authorization = authorization;
        _auditWriter = auditWriter;
        _operationExecutor = operationExecutor;
        _timeProvider = timeProvider;
    }

    public async Task<IReadOnlyList<ActorPermissionRecord>> ListAsync(
        string actingActorId,
        string targetActorId,
        CancellationToken cancellationToken)
    {
        // Only the caller's right is checked; the target is passed straight to the directory
        // without an existence check.
        await _authorization.EnsureAsync(actingActorId, MilanorAction.ManageActors, cancellationToken: cancellationToken);
        return await _actorDirectory.ListPermissionsAsync(targetActorId, cancellationToken);
    }

    public async Task<ActorPermissionRecord> SetAsync(
        string actingActorId,
        string targetActorId,
        string permission,
        bool granted,
        CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        // The acting actor is passed separately, so the hashed payload holds only target,
        // permission and granted.
        return await _operationExecutor.ExecuteAsync(
            "SetPermission",
            actingActorId,
            RequestHasher.Compute(new { targetActorId, permission, granted }),
            context,
            async operationCancellationToken =>
            {
                // The check runs inside the delegate, so it observes the executor's cancellation
                // token rather than the caller's.
                await _authorization.EnsureAsync(actingActorId, MilanorAction.ManageActors, cancellationToken: operationCancellationToken);
                var acting = await _actorDirectory.GetAsync(actingActorId, operationCancellationToken);
                var target = await _actorDirectory.GetAsync(targetActorId, operationCancellationToken);
                if (target is null)
                {
                    throw new DomainValidationException($"用户「{targetActorId}」不存在。");
                }
                // If the acting actor is not found, acting?.Role is null, so any SuperAdmin target
                // is refused.
                if (target.Role == MilanorActorRole.SuperAdmin &&
                    acting?.Role != MilanorActorRole.SuperAdmin)
                {
                    throw new ForbiddenOperationException(actingActorId, MilanorAction.ManageActors);
                }
                // Matching ignores case, so "viewoperationspage" is also reserved for super
                // admins; this check comes before the name is validated.
                if (string.Equals(permission, MilanorAction.ViewOperationsPage.ToString(), StringComparison.OrdinalIgnoreCase) &&
                    acting?.Role != MilanorActorRole.SuperAdmin)
                {
                    throw new ForbiddenOperationException(actingActorId, MilanorAction.ManageActors);
                }
                // Parsing ignores case, and the permission is stored as the caller wrote it, not
                // as the enum name.
                if (!Enum.TryParse(permission, ignoreCase: true, out MilanorAction _))
                {
                    throw new DomainValidationException($"未知的权限「{permission}」。");
                }
                var record = await _actorDirectory.SetPermissionAsync(
                    targetActorId,
                    permission,
                    granted,
                    actingActorId,
                    operationCancellationToken);
                // The audit entry is written only after the change succeeds; RequestId and
                // IdempotencyKey are null without a context, and granted is stored as "True" or
                // "False".
                await _auditWriter.WriteAsync(new AuditRecord(
                    Guid.NewGuid(),
                    "PermissionChanged",
                    actingActorId,
                    null,
                    context?.RequestId,
                    context?.IdempotencyKey,
                    _timeProvider.GetUtcNow(),
                    new Dictionary<string, string>
                    {
                        ["targetActorId"] = targetActorId,
                        ["permission"] = permission,
                        ["granted"] = granted.ToString()
                    }), operationCancellationToken);
                return record;
            },
            cancellationToken);
    }
}
