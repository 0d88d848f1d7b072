/*
 * Checks an actor id and password and returns the authenticated actor.
 */
namespace BraneRen.Milanor.Application;

public interface IIdentityService
{
    Task<AuthenticatedActor> AuthenticateAsync(string actorId, string password, CancellationToken cancellationToken);
}
