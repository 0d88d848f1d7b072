/*
 * Registers an actor id with a password and returns the authenticated actor.
 */
namespace BraneRen.Milanor.Application;

public interface IRegistrationService
{
    Task<AuthenticatedActor> RegisterAsync(string actorId, string password, CancellationToken cancellationToken);
}
