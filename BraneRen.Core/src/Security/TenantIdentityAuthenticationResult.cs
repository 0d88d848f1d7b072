/*
 * Carries the outcome of tenant authentication: success, a short code, a message and the identity.
 */
using BraneRen.Core.Governance;

namespace BraneRen.Core.Security;

public sealed record TenantIdentityAuthenticationResult(
    bool Authenticated,
    string Code,
    string Message,
    TenantIdentity? Identity = null)
{
    /// <summary>
    /// Success for the local identity, with tenant and subject "local" and the "*" scope.
    /// </summary>
    public static TenantIdentityAuthenticationResult Local()
        => new(true, "local_identity", "Local identity is active", TenantIdentity.From("local", "local", ["*"]));
}
