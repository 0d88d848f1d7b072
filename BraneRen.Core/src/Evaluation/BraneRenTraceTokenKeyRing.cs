/*
 * Holds the versioned keys used to sign trace tokens and signs and compares signatures with
 * HMAC-SHA256. Create gathers keys from an optional version-to-value map and a current key. Any
 * value written as "secret:..." is resolved through a secret provider, and references that resolve
 * to nothing are kept so callers can report them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BraneRen.Core.Evaluation;

public sealed class BraneRenTraceTokenKeyRing
{
    public const string DefaultKeyVersion = "v1";

    private readonly IReadOnlyDictionary<string, string> _keys;
    private readonly IReadOnlyList<string> _unresolvedReferences;

    private BraneRenTraceTokenKeyRing(
        string currentVersion,
        IReadOnlyDictionary<string, string> keys,
        IReadOnlyList<string> unresolvedReferences)
    {
        CurrentVersion = currentVersion;
        _keys = keys;
        _unresolvedReferences = unresolvedReferences;
    }

    public string CurrentVersion { get; }

    /// <summary>
    /// False when every supplied value was blank or failed to resolve; CurrentVersion is then
    /// empty.
    /// </summary>
    public bool IsConfigured => _keys.Count > 0;

    public IReadOnlyList<string> UnresolvedReferences => _unresolvedReferences;

    public bool HasUnresolvedReferences => _unresolvedReferences.Count > 0;

    /// <summary>
    /// Lookup ignores case, so "V1" finds a key stored as "v1".
    /// </summary>
    public bool TryGetKey(string version, out string key) => _keys.TryGetValue(version, out key!);

    public static BraneRenTraceTokenKeyRing Create(
        string? currentKey,
        string? currentVersion = null,
        IReadOnlyDictionary<string, string>? keyRing = null,
        IBraneRenTraceSecretProvider? secretProvider = null)
    {
        var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var unresolved = new List<string>();
        // Without a provider, secret references are resolved by the environment-based provider.
        secretProvider ??= new EnvironmentBraneRenTraceSecretProvider();

        if (keyRing is not null)
        {
            foreach (var entry in keyRing)
            {
                if (string.IsNullOrWhiteSpace(entry.Key) || string.IsNullOrWhiteSpace(entry.Value))
                {
                    continue;
                }

                var value = ResolveSecret(entry.Value, secretProvider, unresolved);
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                keys[entry.Key.Trim()] = value;
            }
        }

        var version = string.IsNullOrWhiteSpace(currentVersion)
            ? DefaultKeyVersion
            : currentVersion.Trim();

        if (!string.IsNullOrWhiteSpace(currentKey))
        {
            var value = ResolveSecret(currentKey, secretProvider, unresolved);
            if (!string.IsNullOrWhiteSpace(value))
            {
                // The current key is added after the map, so it replaces any map entry with the
                // same version.
                keys[version] = value;
            }
        }

        return new BraneRenTraceTokenKeyRing(
            keys.Count == 0 ? string.Empty : version,
            keys,
            [.. unresolved.Distinct(StringComparer.OrdinalIgnoreCase)]);
    }

    /// <summary>
    /// A value without the "secret:" prefix is used as the literal key; a prefixed one is passed
    /// whole to the provider, and a blank result is recorded and the entry skipped.
    /// </summary>
    private static string? ResolveSecret(
        string value,
        IBraneRenTraceSecretProvider secretProvider,
        List<string> unresolved)
    {
        var trimmed = value.Trim();
        if (!trimmed.StartsWith("secret:", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var resolved = secretProvider.Resolve(trimmed);
        if (string.IsNullOrWhiteSpace(resolved))
        {
            unresolved.Add(trimmed);
        }

        return resolved?.Trim();
    }
}

public static class BraneRenTraceTokenSigner
{
    /// <summary>
    /// Keys and payload are UTF-8 encoded; the result is 64 lowercase hex characters.
    /// </summary>
    public static string ComputeSignature(string payload, string key)
    {
        return Convert.ToHexString(HMACSHA256.HashData(
                Encoding.UTF8.GetBytes(key),
                Encoding.UTF8.GetBytes(payload)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Compares UTF-8 bytes in time that does not depend on where they differ; strings of different
    /// byte length give false.
    /// </summary>
    public static bool FixedTimeEquals(string expected, string actual)
    {
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(actual));
    }
}
