/*
 * Serves a notification feed per actor, capped by a limit, and marks chosen ids or all entries as
 * read.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface INotificationService
{
    Task<NotificationFeedResponse> ListAsync(string actorId, int limit, CancellationToken cancellationToken);
    /// <summary>
    /// Both mark calls take the same limit as ListAsync and return a feed rather than nothing, so
    /// callers can redraw from the result.
    /// </summary>
    Task<NotificationFeedResponse> MarkReadAsync(
        string actorId,
        IReadOnlyList<string> ids,
        int limit,
        CancellationToken cancellationToken);
    Task<NotificationFeedResponse> MarkAllReadAsync(string actorId, int limit, CancellationToken cancellationToken);
}
