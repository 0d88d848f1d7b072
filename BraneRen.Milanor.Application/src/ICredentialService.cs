/*
 * Sets the password for a given actor id asynchronously, with cancellation.
 */
namespace BraneRen.Milanor.Application;

public interface ICredentialService
{
    Task SetPasswordAsync(string actorId, string password, CancellationToken cancellationToken);
}
