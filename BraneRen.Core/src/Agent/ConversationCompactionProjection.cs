using System.Security.Cryptography;
using System.Text.Json;

namespace BraneRen.Core.Agent;

/// <summary>
/// Immutable checksummed summary of a contiguous transcript prefix.
///
/// The projection is derived data: raw transcript entries remain authoritative and a damaged projection can
/// be rejected without changing what the user sees.
/// </summary>
public sealed record ConversationCompactionProjection
{
    /// <summary>Current serialized shape.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Maximum complete UTF-8 serialized projection size stored on the conversation row.</summary>
    public const int MaximumSerializedBytes = 32 * 1024;

    internal const int MaximumSummaryCharacters = 1_600;
    private const int MaximumCoveredMessages = 1_000_000;

    /// <summary>Serialized shape version.</summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>Exclusive end index of the transcript prefix represented by this summary.</summary>
    public int CoveredMessageCount { get; init; }

    /// <summary>Hash of the covered transcript prefix.</summary>
    public string CoveredPrefixHash { get; init; } = "";

    /// <summary>
    /// Hash of every non-transcript input that can change the summary.
    /// </summary>
    public string ContextIdentity { get; init; } = "";

    /// <summary>Bounded deterministic summary of the covered prefix.</summary>
    public string Summary { get; init; } = "";

    /// <summary>Hash of every projection field except this value.</summary>
    public string ContentHash { get; init; } = "";

    /// <summary>
    /// Creates a checksummed projection for an exact transcript prefix.
    /// </summary>
    public static ConversationCompactionProjection Create(
        int coveredMessageCount,
        string coveredPrefixHash,
        string contextIdentity,
        string summary)
    {
        var candidate = new ConversationCompactionProjection
        {
            CoveredMessageCount = coveredMessageCount,
            CoveredPrefixHash = coveredPrefixHash,
            ContextIdentity = contextIdentity,
            Summary = summary
        };
        // ContentHash is computed only after every other field is set. Any later `with` change to
        // those fields makes IsValid fail until a new hash is computed.
        return candidate with { ContentHash = candidate.CalculateContentHash() };
    }

    /// <summary>Verifies shape, bounds, cryptographic format, and exact checksum.</summary>
    public bool IsValid()
    {
        // Summary length counts UTF-16 characters, not bytes. A whitespace-only summary is
        // rejected even when its length is in range.
        return Version == CurrentVersion &&
               CoveredMessageCount is > 0 and <= MaximumCoveredMessages &&
               IsHash(CoveredPrefixHash) &&
               IsHash(ContextIdentity) &&
               IsHash(ContentHash) &&
               Summary is { Length: > 0 and <= MaximumSummaryCharacters } &&
               !string.IsNullOrWhiteSpace(Summary) &&
               // Case-sensitive uppercase hex is the only canonical externally stored representation.
               string.Equals(
                   ContentHash,
                   CalculateContentHash(),
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Creates a stable identity for non-transcript inputs affecting a projection.
    /// </summary>
    public static string CreateContextIdentity(params string[] values)
    {
        // A JSON array preserves value boundaries and avoids delimiter ambiguity.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(values);
        // Convert.ToHexString emits uppercase hex, and SHA-256 gives 64 characters, which is the
        // form IsHash accepts.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    private string CalculateContentHash()
    {
        // The property names and their order are part of the hashed JSON. Renaming, reordering or
        // adding a member changes every hash, and stored projections then fail IsValid. Version is
        // included so that a shape change cannot reuse an old hash.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Version,
            CoveredMessageCount,
            CoveredPrefixHash,
            ContextIdentity,
            Summary
        });
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Exactly 64 characters of 0-9 or A-F. Lowercase hex is rejected.
    /// </summary>
    private static bool IsHash(string? value) =>
        value is { Length: 64 } && value.All(character => character is (>= '0' and <= '9') or (>= 'A' and <= 'F'));
}
