/*
 * Reads and updates an actor's business memory, and learns from candidate entries together with
 * the current user message. LearnAsync takes a long expected revision, the same type that
 * TrySaveAsync in the memory store takes.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface IUserBusinessMemoryService
{
    Task<UserBusinessMemoryResponse> GetAsync(string actorId, CancellationToken cancellationToken);

    Task<UserBusinessMemoryResponse> UpdateAsync(
        string actorId,
        UpdateUserBusinessMemoryRequest request,
        CancellationToken cancellationToken);

    Task<BusinessMemoryLearningResult> LearnAsync(
        string actorId,
        IReadOnlyList<BusinessMemoryCandidate> candidates,
        string currentUserMessage,
        long expectedRevision,
        CancellationToken cancellationToken);
}
