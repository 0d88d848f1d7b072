/*
 * Handles one supplier assistant request for an actor under an operation context and returns the
 * assistant's response.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface ISupplierAssistantService
{
    Task<SupplierAssistantResponse> HandleAsync(
        string actorId,
        SupplierAssistantRequest request,
        OperationContext context,
        CancellationToken cancellationToken);
}
