/*
 * Issues a login response for an authenticated actor and its authentication source, synchronously.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface ITokenIssuer
{
    LoginResponse Issue(AuthenticatedActor actor, MilanorAuthenticationSource source);
}
