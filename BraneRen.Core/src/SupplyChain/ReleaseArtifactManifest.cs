/*
 * Builds, signs and checks a release manifest that lists files with their lengths and SHA-256
 * digests, plus build provenance. The builder walks a directory to make an unsigned manifest. Sign
 * computes an HMAC-SHA256 over the canonical payload and returns a copy holding the base64
 * signature. VerifySignature recomputes that HMAC with the same key, and VerifyFiles rehashes each
 * listed file under a root. CanonicalPayload is the shared input to signing, verifying and
 * ComputeDigest, and it leaves out the Signature and SignatureAlgorithm fields.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraneRen.Core.SupplyChain;

/// <summary>
/// Name is a path relative to the release root, with '/' separators as the builder writes it, and
/// Sha256 is lowercase hex. The builder never sets Kind, so it stays "binary".
/// </summary>
public sealed record ReleaseArtifact(string Name, long Length, string Sha256, string Kind = "binary");
public sealed record ReleaseProvenance(
    string SourceRevision,
    string BuildId,
    string Builder,
    string SourceDigest,
    DateTimeOffset GeneratedAtUtc);

public sealed class ReleaseArtifactManifest
{
    /// <summary>
    /// Compact camelCase output used for the canonical payload, so the bytes that are hashed and
    /// signed contain no layout whitespace.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };
    /// <summary>
    /// Used only by Serialize; the indented form is never the one that is hashed or signed.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptionsIndented = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    public string SchemaVersion { get; init; } = "supply-chain/v1";
    public string ReleaseVersion { get; init; } = string.Empty;
    /// <summary>
    /// The default takes the current time when the object is built, so two otherwise empty
    /// manifests can produce different payloads.
    /// </summary>
    public ReleaseProvenance Provenance { get; init; } = new("", "", "", "", DateTimeOffset.UtcNow);
    public IReadOnlyList<ReleaseArtifact> Artifacts { get; init; } = Array.Empty<ReleaseArtifact>();
    public string SignatureAlgorithm { get; init; } = "hmac-sha256";
    public string Signature { get; init; } = string.Empty;
    /// <summary>
    /// Artifacts are sorted by ordinal name, so the payload, and with it the digest and signature,
    /// do not depend on list order.
    /// </summary>
    public string CanonicalPayload() => JsonSerializer.Serialize(new
    {
        schemaVersion = SchemaVersion,
        releaseVersion = ReleaseVersion,
        provenance = Provenance,
        artifacts = Artifacts.OrderBy(a => a.Name, StringComparer.Ordinal),
    }, JsonOptions);
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 canonical payload; unlike the signature, it needs no key.
    /// </summary>
    public string ComputeDigest() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalPayload()))).ToLowerInvariant();
    /// <summary>
    /// Writes every public property, including Signature, as indented JSON.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(this, JsonOptionsIndented);

    /// <summary>
    /// Stops at the first artifact that fails and names it in error; an empty list returns true.
    /// The length is checked before hashing, so a size mismatch skips reading the file, and the
    /// digest comparison ignores case.
    /// </summary>
    public bool VerifyFiles(string root, out string error)
    {
        foreach (var artifact in Artifacts)
        {
            // GetFullPath resolves "..", so IsWithin can reject escapes: root "/rel" with name
            // "../etc/x" becomes "/etc/x" and fails.
            var path = Path.GetFullPath(Path.Combine(root, artifact.Name));
            if (!IsWithin(path, root)) { error = "artifact escapes root: " + artifact.Name; return false; }
            if (!File.Exists(path)) { error = "artifact missing: " + artifact.Name; return false; }
            var info = new FileInfo(path);
            if (info.Length != artifact.Length) { error = "artifact length mismatch: " + artifact.Name; return false; }
            var digest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
            if (!string.Equals(digest, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            { error = "artifact digest mismatch: " + artifact.Name; return false; }
        }
        error = string.Empty;
        return true;
    }
    public bool VerifySignature(ReadOnlySpan<byte> key, out string error)
    {
        // A blank signature is rejected before any hashing.
        if (string.IsNullOrWhiteSpace(Signature)) { error = "manifest signature is missing"; return false; }
        var expected = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(CanonicalPayload()));
        try
        {
            // Decoding inside the try turns malformed base64 into an error result. FixedTimeEquals
            // also returns false when the lengths differ.
            var actual = Convert.FromBase64String(Signature);
            if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            { error = "manifest signature mismatch"; return false; }
            error = string.Empty;
            return true;
        }
        catch (FormatException)
        {
            error = "manifest signature is not base64";
            return false;
        }
    }

    /// <summary>
    /// Returns a new manifest and leaves the input unchanged. Because the copied fields give the
    /// same canonical payload, VerifySignature with the same key succeeds on the result.
    /// </summary>
    public static ReleaseArtifactManifest Sign(ReleaseArtifactManifest unsigned, ReadOnlySpan<byte> key)
    {
        var signature = Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(unsigned.CanonicalPayload())));
        return new ReleaseArtifactManifest
        {
            SchemaVersion = unsigned.SchemaVersion,
            ReleaseVersion = unsigned.ReleaseVersion,
            Provenance = unsigned.Provenance,
            Artifacts = unsigned.Artifacts,
            SignatureAlgorithm = "hmac-sha256",
            Signature = signature,
        };
    }

    /// <summary>
    /// Adding a trailing separator to the root stops "/rel" from accepting "/release/x" as a prefix
    /// match.
    /// </summary>
    private static bool IsWithin(string path, string root)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalizedPath = Path.GetFullPath(path);
        return normalizedPath.Equals(root, StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }
}

public static class ReleaseArtifactManifestBuilder
{
    /// <summary>
    /// When include is given, it replaces the default filter. The default drops any path containing
    /// ".git", ignoring case.
    /// </summary>
    public static ReleaseArtifactManifest Build(
        string root,
        string releaseVersion,
        ReleaseProvenance provenance,
        Func<string, bool>? include = null)
    {
        // Sorting by ordinal relative path keeps the artifact order stable across runs. Replacing
        // '\' with '/' makes names from Windows builds match those from other platforms.
        var artifacts = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(path => include?.Invoke(path) ?? !path.Contains(Path.Combine(".git", ""), StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => Path.GetRelativePath(root, path), StringComparer.Ordinal)
            .Select(path =>
            {
                var info = new FileInfo(path);
                var digest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
                return new ReleaseArtifact(Path.GetRelativePath(root, path).Replace('\\', '/'), info.Length, digest);
            })
            .ToArray();
        // The result is unsigned; pass it to Sign to add a signature.
        return new ReleaseArtifactManifest { ReleaseVersion = releaseVersion, Provenance = provenance, Artifacts = artifacts };
    }
}
