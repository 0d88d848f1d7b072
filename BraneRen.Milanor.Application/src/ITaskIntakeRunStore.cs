/*
 * Loads an intake run by id for a given actor, or null, and saves a run together with a
 * conversation turn.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface ITaskIntakeRunStore
{
    Task<TaskIntakeRunRecord?> GetAsync(Guid id, string actorId, CancellationToken cancellationToken);
    Task SaveAsync(TaskIntakeRunRecord run, ConversationTurn turn, CancellationToken cancellationToken);
}
