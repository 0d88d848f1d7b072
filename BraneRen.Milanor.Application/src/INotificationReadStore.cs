/*
 * Keeps read keys per actor: one call lists them as a set, and the other marks a collection of
 * keys as read.
 */
namespace BraneRen.Milanor.Application;

public interface INotificationReadStore
{
    Task<IReadOnlySet<string>> ListReadKeysAsync(string actorId, CancellationToken cancellationToken);
    Task MarkReadAsync(string actorId, IReadOnlyCollection<string> keys, CancellationToken cancellationToken);
}
