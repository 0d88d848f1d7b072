/*
 * Takes the delivery artifacts for one task, assignment and actor, and returns a list of the same
 * request type, so an implementation may hand back a changed list.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface IDeliveryArtifactValidator
{
    Task<IReadOnlyList<DeliveryArtifactRequest>> ValidateAsync(
        Guid taskId,
        Guid assignmentId,
        string actorId,
        IReadOnlyList<DeliveryArtifactRequest> artifacts,
        CancellationToken cancellationToken);
}
