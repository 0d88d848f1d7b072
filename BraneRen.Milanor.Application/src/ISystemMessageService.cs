/*
 * Lists system messages either for one actor or all of them, creates one from a request, and
 * deactivates one by id. The create and deactivate calls take an optional OperationContext after
 * the token.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface ISystemMessageService
{
    Task<IReadOnlyList<SystemMessageResponse>> ListForActorAsync(
        string actorId,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<SystemMessageResponse>> ListAllAsync(string actorId, CancellationToken cancellationToken);

    Task<SystemMessageResponse> CreateAsync(
        string actorId,
        CreateSystemMessageRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null);

    Task DeactivateAsync(
        string actorId,
        Guid id,
        CancellationToken cancellationToken,
        OperationContext? context = null);
}
