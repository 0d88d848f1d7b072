/*
 * Contract that authenticates a request from its optional authorization header.
 */
using System.Text.Json;

namespace BraneRen.Core.Security;

public interface ITenantIdentityProvider
{
    Task<TenantIdentityAuthenticationResult> AuthenticateAsync(
        string? authorizationHeader,
        CancellationToken cancellationToken = default);
}
