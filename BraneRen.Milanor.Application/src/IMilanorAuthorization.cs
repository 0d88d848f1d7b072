/*
 * Checks that an actor may perform an action, optionally against a given task, and returns no
 * value.
 */
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public interface IMilanorAuthorization
{
    Task EnsureAsync(string actorId, MilanorAction action, MilanorTask? task = null, CancellationToken cancellationToken = default);
}
