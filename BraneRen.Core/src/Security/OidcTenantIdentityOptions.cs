/*
 * Immutable settings record whose defaults leave it unconfigured: not required, blank endpoints
 * and secret, tenant claim "tid", a 60-second clock skew and a 300-second key cache.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;

namespace BraneRen.Core.Security;

public sealed record OidcTenantIdentityOptions(
    bool Required = false,
    string Issuer = "",
    string Audience = "",
    string JwksUri = "",
    string SharedSecret = "",
    string TenantClaim = "tid",
    int ClockSkewSeconds = 60,
    int KeyCacheSeconds = 300)
{
    /// <summary>
    /// True when any one of Issuer, JwksUri or SharedSecret is non-blank; Audience and Required
    /// alone do not make the options count as configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Issuer)
        || !string.IsNullOrWhiteSpace(JwksUri) || !string.IsNullOrWhiteSpace(SharedSecret);
}
