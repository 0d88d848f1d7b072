/*
 * Runs a task search request. The OperationContext is required here and comes after the token.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface ITaskSearchService
{
    Task<TaskSearchResponse> SearchAsync(
        TaskSearchRequest request,
        CancellationToken cancellationToken,
        OperationContext context);
}
