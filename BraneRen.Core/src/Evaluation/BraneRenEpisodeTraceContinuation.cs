/*
 * Packs a paging position (query kind, key, offset and fingerprint), together with a tenant and
 * authorization scope, into an opaque base64url JSON token, and unpacks it again with checks.
 * Encode serializes the fields twice: first without, then with a SHA-256 checksum and an optional
 * signature made from the key ring's current key. Decode parses the token and rebuilds the same
 * unsigned JSON from the parsed values. It rejects the token unless the version, fields, checksum,
 * caller context and signature pass, checked in that order. Rejections, including parse failures,
 * surface as BraneRenEpisodeTraceContinuationException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BraneRen.Core.Evaluation;

/// <summary>
/// Derives from ArgumentException, so callers that handle bad arguments also catch rejected tokens.
/// </summary>
public sealed class BraneRenEpisodeTraceContinuationException : ArgumentException
{
    public BraneRenEpisodeTraceContinuationException(string message) : base(message)
    {
    }
}

/// <summary>
/// Encode does not read this record's Checksum, Signature, TenantId, AuthorizationScope or
/// KeyVersion; it derives them from its own arguments.
/// </summary>
internal sealed record BraneRenEpisodeTraceContinuation(
    int Version,
    BraneRenEpisodeTraceQueryKind Kind,
    string Key,
    int Offset,
    string Fingerprint,
    string Checksum,
    string Signature,
    string TenantId,
    string AuthorizationScope,
    string KeyVersion)
{
    /// <summary>
    /// Decode accepts only tokens whose version equals this value.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// Both methods serialize with these options, so the signed JSON that Decode rebuilds matches
    /// the bytes Encode hashed.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public string Encode(
        BraneRenTraceTokenKeyRing? keyRing = null,
        BraneRenEpisodeTraceContinuationContext? context = null)
    {
        // Without a context the token carries an empty tenant and scope, which Decode accepts only
        // when it is also called without a context.
        var tenantId = context?.TenantId ?? string.Empty;
        var authorizationScope = context?.AuthorizationScope ?? string.Empty;
        // A scoped token must be signed. A null key ring also fails this check, because the
        // comparison is against true.
        if (context is not null && keyRing?.IsConfigured != true)
        {
            throw new BraneRenEpisodeTraceContinuationException(
                "A signing key is required for scoped continuation tokens.");
        }

        var keyVersion = keyRing?.CurrentVersion ?? string.Empty;
        // If the ring has no key for the current version, signingKey stays null and the signature
        // below is left empty.
        var signingKey = keyRing?.TryGetKey(keyVersion, out var key) == true ? key : null;
        // The signed payload leaves out checksum and signature. Decode rebuilds exactly these
        // properties in this order, so any field added or reordered here must be mirrored there.
        var signedPayload = JsonSerializer.Serialize(
            new
            {
                version = Version,
                kind = (int)Kind,
                key = Key,
                offset = Offset,
                fingerprint = Fingerprint,
                tenant_id = tenantId,
                authorization_scope = authorizationScope,
                key_version = keyVersion
            },
            JsonOptions);
        // The checksum is the lowercase hex SHA-256 of the signed payload, and Decode compares it
        // byte for byte.
        var checksum = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(signedPayload))).ToLowerInvariant();
        var signature = string.IsNullOrWhiteSpace(signingKey)
            ? string.Empty
            : BraneRenTraceTokenSigner.ComputeSignature(signedPayload, signingKey);
        // The emitted JSON repeats the signed fields and then appends checksum and signature.
        var payload = JsonSerializer.Serialize(
            new
            {
                version = Version,
                kind = (int)Kind,
                key = Key,
                offset = Offset,
                fingerprint = Fingerprint,
                tenant_id = tenantId,
                authorization_scope = authorizationScope,
                key_version = keyVersion,
                checksum,
                signature
            },
            JsonOptions);
        // base64url keeps the token usable inside URLs and query strings without further escaping.
        return Base64UrlEncode(System.Text.Encoding.UTF8.GetBytes(payload));
    }

    public static BraneRenEpisodeTraceContinuation Decode(
        string token,
        BraneRenTraceTokenKeyRing? keyRing = null,
        BraneRenEpisodeTraceContinuationContext? expectedContext = null)
    {
        // Null, empty and whitespace-only tokens are rejected before any decoding.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new BraneRenEpisodeTraceContinuationException(
                "Continuation token is empty.");
        }

        try
        {
            // Bad base64 raises FormatException and bad JSON raises JsonException; the catch below
            // maps both to the malformed message.
            using var document = JsonDocument.Parse(
                System.Text.Encoding.UTF8.GetString(Base64UrlDecode(token)));
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException for a missing required property. GetInt32
            // throws InvalidOperationException for a non-number and FormatException for a value
            // outside the Int32 range.
            var version = root.GetProperty("version").GetInt32();
            var kind = (BraneRenEpisodeTraceQueryKind)
                root.GetProperty("kind").GetInt32();
            var key = root.GetProperty("key").GetString() ?? string.Empty;
            var offset = root.GetProperty("offset").GetInt32();
            var fingerprint = root.GetProperty("fingerprint").GetString()
                ?? string.Empty;
            // tenant_id, authorization_scope, key_version and signature are optional and default
            // to empty; checksum is required.
            var tenantId = root.TryGetProperty("tenant_id", out var tenantElement)
                ? tenantElement.GetString() ?? string.Empty
                : string.Empty;
            var authorizationScope = root.TryGetProperty(
                    "authorization_scope",
                    out var scopeElement)
                ? scopeElement.GetString() ?? string.Empty
                : string.Empty;
            var keyVersion = root.TryGetProperty(
                    "key_version",
                    out var keyVersionElement)
                ? keyVersionElement.GetString() ?? string.Empty
                : string.Empty;
            var checksum = root.GetProperty("checksum").GetString()
                ?? string.Empty;
            var signature = root.TryGetProperty("signature", out var signatureElement)
                ? signatureElement.GetString() ?? string.Empty
                : string.Empty;
            // The version is checked before field validity and the checksum, so tokens of another
            // version get their own message.
            if (version != CurrentVersion)
            {
                throw new BraneRenEpisodeTraceContinuationException(
                    $"Unsupported continuation token version {version}.");
            }
            // Enum.IsDefined rejects numeric kinds that have no named member.
            if (!Enum.IsDefined(kind) ||
                offset < 0 ||
                string.IsNullOrWhiteSpace(key) ||
                string.IsNullOrWhiteSpace(fingerprint))
            {
                throw new BraneRenEpisodeTraceContinuationException(
                    "Continuation token has invalid fields.");
            }
            // The payload is rebuilt from the parsed values rather than taken from the token text,
            // so only the field values must match what Encode hashed, not their formatting.
            var signedPayload = JsonSerializer.Serialize(
                new
                {
                    version,
                    kind = (int)kind,
                    key,
                    offset,
                    fingerprint,
                    tenant_id = tenantId,
                    authorization_scope = authorizationScope,
                    key_version = keyVersion
                },
                JsonOptions);
            var expectedChecksum = Convert.ToHexString(
                SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(signedPayload)))
                .ToLowerInvariant();
            // Compares the UTF-8 bytes of both hex strings in fixed time; a checksum of a
            // different length fails.
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(expectedChecksum),
                    System.Text.Encoding.UTF8.GetBytes(checksum)))
            {
                throw new BraneRenEpisodeTraceContinuationException(
                    "Continuation token checksum is invalid.");
            }
            // A call without a context accepts only unscoped tokens, so an unscoped caller does
            // not honor a scoped token.
            if (expectedContext is null)
            {
                if (!string.IsNullOrWhiteSpace(tenantId) ||
                    !string.IsNullOrWhiteSpace(authorizationScope))
                {
                    throw new BraneRenEpisodeTraceContinuationException(
                        "Continuation token authorization context is unavailable.");
                }
            }
            else if (!string.Equals(tenantId, expectedContext.TenantId, StringComparison.Ordinal) ||
                     !string.Equals(
                         authorizationScope,
                         expectedContext.AuthorizationScope,
                         StringComparison.Ordinal))
            {
                // Tenant and scope must equal the caller's exactly, using case-sensitive ordinal
                // comparison.
                throw new BraneRenEpisodeTraceContinuationException(
                    "Continuation token authorization context does not match the caller.");
            }
            // With a configured key ring, the token needs a key version the ring knows and a
            // signature matching one recomputed over the same signed payload.
            if (keyRing?.IsConfigured == true)
            {
                if (string.IsNullOrWhiteSpace(keyVersion) ||
                    !keyRing.TryGetKey(keyVersion, out var contextKey) ||
                    string.IsNullOrWhiteSpace(signature) ||
                    !BraneRenTraceTokenSigner.FixedTimeEquals(
                        BraneRenTraceTokenSigner.ComputeSignature(signedPayload, contextKey),
                        signature))
                {
                    throw new BraneRenEpisodeTraceContinuationException(
                        "Continuation token signature or key version is invalid.");
                }
            }
            else if (!string.IsNullOrWhiteSpace(signature) ||
                     !string.IsNullOrWhiteSpace(keyVersion))
            {
                // Without a configured key ring, a token that carries a signature or key version
                // is refused rather than accepted unchecked.
                throw new BraneRenEpisodeTraceContinuationException(
                    "Continuation token signature cannot be validated by this store.");
            }

            // Checksum and signature are returned as read from the token, after being verified
            // above.
            return new BraneRenEpisodeTraceContinuation(
                version,
                kind,
                key,
                offset,
                fingerprint,
                checksum,
                signature,
                tenantId,
                authorizationScope,
                keyVersion);
        }
        catch (BraneRenEpisodeTraceContinuationException)
        {
            // The method's own exceptions pass through unchanged, so their specific messages are
            // not rewrapped as malformed.
            throw;
        }
        catch (Exception exception) when (
            exception is FormatException or JsonException or
            KeyNotFoundException or InvalidOperationException)
        {
            // Only these parse-related exception types are wrapped; any other exception propagates
            // as is.
            throw new BraneRenEpisodeTraceContinuationException(
                "Continuation token is malformed: " + exception.Message);
        }
    }

    /// <summary>
    /// Turns standard base64 into the URL-safe form: strips the padding, maps '+' to '-' and '/' to
    /// '_'.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding. A 6-character text gives 6 % 4 = 2, then (4 - 2) % 4 = 2
        // '=' signs, reaching 8; a length that is a multiple of 4 gets none.
        text = text.PadRight(text.Length + ((4 - text.Length % 4) % 4), '=');
        return Convert.FromBase64String(text);
    }
}
