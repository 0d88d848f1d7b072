/*
 * Analyzes a task intake request for an actor and returns an intake response.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface ITaskIntakeService
{
    Task<TaskIntakeResponse> AnalyzeAsync(string actorId, TaskIntakeRequest request, CancellationToken cancellationToken);
}
