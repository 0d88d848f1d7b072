/*
 * Gets an actor's memory record and tries to save one against an expected revision, reporting
 * success as a bool.
 */
namespace BraneRen.Milanor.Application;

public interface IUserBusinessMemoryStore
{
    Task<UserBusinessMemoryRecord> GetAsync(string actorId, CancellationToken cancellationToken);

    Task<bool> TrySaveAsync(
        UserBusinessMemoryRecord memory,
        long expectedRevision,
        CancellationToken cancellationToken);
}
