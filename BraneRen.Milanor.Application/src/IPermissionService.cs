/*
 * Lists and sets the permissions of a target actor on behalf of an acting actor. SetAsync takes a
 * permission string and a granted flag, and returns the resulting record.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface IPermissionService
{
    Task<IReadOnlyList<ActorPermissionRecord>> ListAsync(
        string actingActorId,
        string targetActorId,
        CancellationToken cancellationToken);

    Task<ActorPermissionRecord> SetAsync(
        string actingActorId,
        string targetActorId,
        string permission,
        bool granted,
        CancellationToken cancellationToken,
        OperationContext? context = null);
}
