/*
 * Signs and verifies requests with HMAC-SHA256 over the method, path, timestamp, nonce and body,
 * and exposes the header names that carry these values. A sender gets a timestamp and nonce from
 * GenerateParameters and signs with them; the receiver recomputes the signature with VerifyRequest
 * using the same secret.
 */
using System.Security.Cryptography;

namespace BraneRen.Core.Utils;

public static class RequestSigner
{
    public const string SignatureHeader = "X-Signature";
    public const string TimestampHeader = "X-Timestamp";
    public const string NonceHeader = "X-Nonce";

    public static string SignRequest(
        string method,
        string path,
        long timestamp,
        string nonce,
        string body,
        string secretKey)
    {
        // For example, "post", "/api/x", 1000, "n1" and "{}" sign the string
        // "POST|/api/x|1000|n1|{}"; a null body signs as empty.
        var signString = $"{method.ToUpper()}|{path}|{timestamp}|{nonce}|{body ?? ""}";
        return CryptoUtils.HmacSha256(signString, secretKey);
    }

    public static bool VerifyRequest(
        string signature,
        string method,
        string path,
        long timestamp,
        string nonce,
        string body,
        string secretKey,
        TimeSpan maxAge = default)
    {
        if (maxAge == default)
            maxAge = TimeSpan.FromMinutes(5);

        // Timestamps more than maxAge away in either direction, five minutes by default, are
        // rejected before any hashing.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > maxAge.TotalSeconds)
            return false;

        var expectedSignature = SignRequest(method, path, timestamp, nonce, body, secretKey);
        return CryptoUtils.SecureEquals(signature, expectedSignature);
    }

    public static (long timestamp, string nonce) GenerateParameters()
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = CryptoUtils.GenerateRandomString(16);
        return (timestamp, nonce);
    }
}
