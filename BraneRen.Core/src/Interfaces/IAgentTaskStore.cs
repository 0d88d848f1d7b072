/*
 * Task store that gets and saves tasks by id and lists them by session.
 */
using BraneRen.Core.Entities;

namespace BraneRen.Core.Interfaces;

public interface IAgentTaskStore
{
    Task<AgentTask> GetAsync(string taskId, CancellationToken cancellationToken = default);
    Task SaveAsync(AgentTask task, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the expected state and the next state together with an expected authority epoch, and
    /// returns a bool. The message id, run id and error code are optional.
    /// </summary>
    Task<bool> TryTransitionAsync(
        string taskId,
        AgentTaskState expectedState,
        AgentTaskState nextState,
        long expectedAuthorityEpoch,
        string? latestMessageId = null,
        string? latestRunId = null,
        string? errorCode = null,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AgentTask>> ListBySessionAsync(string sessionId, CancellationToken cancellationToken = default);
}
