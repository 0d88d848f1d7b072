/*
 * Authenticates a request from its Authorization header by checking a compact JWT and turning its
 * claims into a tenant identity. AuthenticateAsync splits the token and decodes the header and
 * payload. It then checks the signature, using HMAC with a shared secret for HS256 or an RSA key
 * from a JWKS document for RS256. Only after the signature passes does ValidateClaims check the
 * issuer, audience, lifetime, tenant, subject and scopes. RSA keys are cached across calls in
 * _keys until _keysExpiresAtUtc, and refreshes are serialized by _keyLock. Every rejection becomes
 * a failure result with a code, and only the exception types caught in AuthenticateAsync are
 * mapped there.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraneRen.Core.Governance;

namespace BraneRen.Core.Security;

public sealed class OidcTenantIdentityProvider : ITenantIdentityProvider
{
    private readonly HttpClient _httpClient;
    private readonly OidcTenantIdentityOptions _options;
    /// <summary>
    /// Allows one key fetch at a time, so concurrent callers that miss the cache wait and then
    /// reuse the set the first caller stored.
    /// </summary>
    private readonly SemaphoreSlim _keyLock = new(1, 1);
    /// <summary>
    /// Replaced as a whole dictionary, never mutated after publishing; volatile so the lock-free
    /// fast path in GetKeysAsync sees the latest reference.
    /// </summary>
    private volatile IReadOnlyDictionary<string, RSAParameters>? _keys;
    /// <summary>
    /// Written only under _keyLock but read without it on the fast path.
    /// </summary>
    private DateTimeOffset _keysExpiresAtUtc;

    public OidcTenantIdentityProvider(HttpClient httpClient, OidcTenantIdentityOptions options)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public async Task<TenantIdentityAuthenticationResult> AuthenticateAsync(string? authorizationHeader, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(authorizationHeader))
        {
            // With no header, the call falls back to the local identity (tenant "local", scope
            // "*") only when identity is neither required nor configured.
            return _options.Required || _options.IsConfigured ? Failure("identity_required", "A bearer token is required") : TenantIdentityAuthenticationResult.Local();
        }

        if (!authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return Failure("invalid_authorization", "Authorization must use the Bearer scheme");
        }

        // The slice skips the seven characters of "Bearer " and keeps the rest.
        var parts = authorizationHeader[7..].Trim().Split('.');
        if (parts.Length != 3)
        {
            return Failure("invalid_token", "The bearer token is not a compact JWT");
        }

        try
        {
            // Header and payload are decoded before the signature is checked, so malformed JSON or
            // base64url is reported as an encoding error rather than a signature failure.
            using var header = ParseJson(parts[0]);
            using var payload = ParseJson(parts[1]);
            var algorithm = GetString(header.RootElement, "alg");
            var keyId = GetString(header.RootElement, "kid");
            if (string.IsNullOrWhiteSpace(algorithm))
            {
                return Failure("invalid_token_algorithm", "JWT algorithm is missing");
            }

            // The signature covers the exact segments received, not re-encoded JSON.
            var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            byte[] signature;
            try { signature = DecodeBase64Url(parts[2]); }
            catch (FormatException) { return Failure("invalid_token_signature", "JWT signature encoding is invalid"); }
            // Any other alg value, including "none", yields false and so a signature failure.
            var verified = algorithm switch
            {
                "HS256" => VerifyHmac(signingInput, signature),
                "RS256" => await VerifyRsaAsync(keyId, signingInput, signature, cancellationToken).ConfigureAwait(false),
                _ => false
            };
            return verified ? ValidateClaims(payload.RootElement) : Failure("invalid_token_signature", "JWT signature validation failed");
        }
        catch (JsonException) { return Failure("invalid_token", "JWT claims are not valid JSON"); }
        catch (FormatException) { return Failure("invalid_token_encoding", "JWT encoding is invalid"); }
        catch (CryptographicException) { return Failure("invalid_token_signature", "JWT signature validation failed"); }
        catch (HttpRequestException) { return Failure("identity_provider_unavailable", "OIDC signing keys could not be loaded"); }
    }

    private bool VerifyHmac(ReadOnlySpan<byte> signingInput, ReadOnlySpan<byte> signature)
    {
        // Without a configured secret, HS256 tokens never verify.
        if (string.IsNullOrWhiteSpace(_options.SharedSecret)) return false;
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_options.SharedSecret), signingInput);
        // Comparison time does not depend on where the bytes differ, and a signature of the wrong
        // length returns false.
        return CryptographicOperations.FixedTimeEquals(expected, signature);
    }

    private async Task<bool> VerifyRsaAsync(string? keyId, byte[] signingInput, byte[] signature, CancellationToken cancellationToken)
    {
        // Looks in the cached set first; an unknown kid forces one refetch and a second lookup. A
        // missing kid becomes "", which never matches because keys without a kid are skipped on
        // load.
        if (!(await GetKeysAsync(false, cancellationToken).ConfigureAwait(false)).TryGetValue(keyId ?? "", out var key)
            && !(await GetKeysAsync(true, cancellationToken).ConfigureAwait(false)).TryGetValue(keyId ?? "", out key))
        {
            return false;
        }
        using var rsa = RSA.Create();
        rsa.ImportParameters(key);
        return rsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private async Task<IReadOnlyDictionary<string, RSAParameters>> GetKeysAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var current = _keys;
        // Fast path without the lock; forceRefresh bypasses both this check and the one inside the
        // lock.
        if (!forceRefresh && current is not null && _keysExpiresAtUtc > now) return current;

        await _keyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            current = _keys;
            // Rechecked under the lock, since another caller may have refreshed the keys while
            // this one waited.
            if (!forceRefresh && current is not null && _keysExpiresAtUtc > DateTimeOffset.UtcNow) return current;
            var jwksUri = _options.JwksUri;
            if (string.IsNullOrWhiteSpace(jwksUri)) jwksUri = await ResolveJwksUriAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(jwksUri)) throw new HttpRequestException("OIDC JWKS URI is not configured");
            // Network errors and empty responses surface as HttpRequestException, which
            // AuthenticateAsync maps to identity_provider_unavailable.
            using var document = await _httpClient.GetFromJsonAsync<JsonDocument>(jwksUri, cancellationToken).ConfigureAwait(false)
                ?? throw new HttpRequestException("OIDC JWKS response is empty");
            var keys = new Dictionary<string, RSAParameters>(StringComparer.Ordinal);
            if (document.RootElement.TryGetProperty("keys", out var keysElement))
            {
                foreach (var item in keysElement.EnumerateArray())
                {
                    // Only RSA entries that have kid, n and e are kept; for a duplicate kid, the
                    // later entry wins.
                    if (!string.Equals(GetString(item, "kty"), "RSA", StringComparison.OrdinalIgnoreCase)) continue;
                    var kid = GetString(item, "kid");
                    var modulus = GetString(item, "n");
                    var exponent = GetString(item, "e");
                    if (string.IsNullOrWhiteSpace(kid) || string.IsNullOrWhiteSpace(modulus) || string.IsNullOrWhiteSpace(exponent)) continue;
                    // A badly encoded n or e throws FormatException, reported by AuthenticateAsync
                    // as invalid_token_encoding.
                    keys[kid] = new RSAParameters { Modulus = DecodeBase64Url(modulus), Exponent = DecodeBase64Url(exponent) };
                }
            }
            // Throwing here leaves the previous cache and its expiry untouched.
            if (keys.Count == 0) throw new HttpRequestException("OIDC JWKS contains no RSA signing keys");
            _keys = keys;
            // Lifetime is clamped to 5 seconds through one day; for example, KeyCacheSeconds 0
            // caches for 5 seconds.
            _keysExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(_options.KeyCacheSeconds, 5, 86_400));
            return keys;
        }
        finally { _keyLock.Release(); }
    }

    private async Task<string?> ResolveJwksUriAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.Issuer)) return null;
        // A trailing slash on the issuer is trimmed so the discovery path has a single separator.
        var metadataUri = _options.Issuer.TrimEnd('/') + "/.well-known/openid-configuration";
        using var metadata = await _httpClient.GetFromJsonAsync<JsonDocument>(metadataUri, cancellationToken).ConfigureAwait(false);
        // A missing issuer or missing jwks_uri gives null, which GetKeysAsync turns into an
        // HttpRequestException.
        return metadata?.RootElement.TryGetProperty("jwks_uri", out var uri) == true ? uri.GetString() : null;
    }

    private TenantIdentityAuthenticationResult ValidateClaims(JsonElement payload)
    {
        // Issuer and audience are checked only when configured, and the comparisons are exact and
        // case-sensitive.
        if (!string.IsNullOrWhiteSpace(_options.Issuer) && !string.Equals(GetString(payload, "iss"), _options.Issuer, StringComparison.Ordinal))
            return Failure("issuer_mismatch", "JWT issuer is not trusted");
        if (!string.IsNullOrWhiteSpace(_options.Audience) && !HasAudience(payload, _options.Audience))
            return Failure("audience_mismatch", "JWT audience is not trusted");
        var now = DateTimeOffset.UtcNow;
        var skew = TimeSpan.FromSeconds(Math.Clamp(_options.ClockSkewSeconds, 0, 600));
        // exp is mandatory. With exp = T and a skew of 60 seconds, the token is accepted until T +
        // 60; skew is clamped to 0–600 seconds.
        if (!TryGetUnixTime(payload, "exp", out var expiresAt) || expiresAt + skew < now) return Failure("token_expired", "JWT has expired or no expiry claim");
        if (TryGetUnixTime(payload, "nbf", out var notBefore) && notBefore - skew > now) return Failure("token_not_yet_valid", "JWT is not valid yet");
        // Uses the configured tenant claim or "tid", then falls back to "tenant_id" when that is
        // empty.
        var tenantClaim = string.IsNullOrWhiteSpace(_options.TenantClaim) ? "tid" : _options.TenantClaim;
        var tenantId = GetString(payload, tenantClaim);
        if (string.IsNullOrWhiteSpace(tenantId)) tenantId = GetString(payload, "tenant_id");
        if (string.IsNullOrWhiteSpace(tenantId)) return Failure("tenant_claim_missing", "JWT does not contain a tenant claim");
        var subject = GetString(payload, "sub");
        if (string.IsNullOrWhiteSpace(subject)) return Failure("subject_claim_missing", "JWT does not contain a subject claim");
        // Scopes from "scope" and "scp" are merged; the case-insensitive set drops duplicates such
        // as "Read" and "read".
        var scopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddScopes(scopes, payload, "scope");
        AddScopes(scopes, payload, "scp");
        return new TenantIdentityAuthenticationResult(true, "authenticated", "Tenant identity authenticated", TenantIdentity.From(tenantId, subject, scopes));
    }

    private static void AddScopes(ISet<string> scopes, JsonElement payload, string property)
    {
        if (!payload.TryGetProperty(property, out var element)) return;
        // A string is split on spaces, an array contributes its non-blank strings, and any other
        // kind adds nothing.
        if (element.ValueKind == JsonValueKind.String)
        {
            foreach (var scope in element.GetString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) scopes.Add(scope);
            return;
        }
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString())) scopes.Add(item.GetString()!);
        }
    }

    private static bool HasAudience(JsonElement payload, string audience)
    {
        if (!payload.TryGetProperty("aud", out var aud)) return false;
        // aud may be one string or an array; any exact match in the array is enough.
        if (aud.ValueKind == JsonValueKind.String) return string.Equals(aud.GetString(), audience, StringComparison.Ordinal);
        return aud.ValueKind == JsonValueKind.Array && aud.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && string.Equals(item.GetString(), audience, StringComparison.Ordinal));
    }

    private static bool TryGetUnixTime(JsonElement payload, string property, out DateTimeOffset value)
    {
        value = default;
        // Only integer JSON numbers count, so a fractional or string exp is treated as absent and
        // the token is rejected as expired.
        if (!payload.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.Number || !element.TryGetInt64(out var seconds)) return false;
        value = DateTimeOffset.FromUnixTimeSeconds(seconds);
        return true;
    }

    private static JsonDocument ParseJson(string encoded) => JsonDocument.Parse(Encoding.UTF8.GetString(DecodeBase64Url(encoded)));
    /// <summary>
    /// A missing or non-string property reads as "", so callers test with IsNullOrWhiteSpace.
    /// </summary>
    private static string GetString(JsonElement element, string property) => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private static byte[] DecodeBase64Url(string value)
    {
        // Rejects padding, whitespace and characters outside letters, digits, '-' and '_'.
        if (string.IsNullOrWhiteSpace(value) || value.Contains('=') || value.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_')) throw new FormatException("Invalid unpadded base64url segment");
        var encoded = value.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four; for example, length 6 gets two '=' and length 8 gets none. A
        // length of 4k+1 makes FromBase64String throw FormatException.
        encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
        var bytes = Convert.FromBase64String(encoded);
        var canonical = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Re-encoding and comparing rejects inputs whose unused trailing bits are nonzero, so each
        // byte sequence has only one accepted spelling.
        if (!string.Equals(canonical, value, StringComparison.Ordinal)) throw new FormatException("Non-canonical base64url segment");
        return bytes;
    }

    /// <summary>
    /// Failures carry no identity.
    /// </summary>
    private static TenantIdentityAuthenticationResult Failure(string code, string message) => new(false, code, message);
}
