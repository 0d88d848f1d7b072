/*
 * Packages a plugin folder into a signed zip and records it in a signed JSON catalog, and checks
 * HMAC-SHA256 signatures on catalogs and packages. The publisher stages a copy of the plugin,
 * stamps integrity fields into the staged manifest and zips it. It then merges a new entry into
 * any existing index.json and re-signs the whole catalog with the same key. Signatures are Base64
 * HMAC-SHA256 over the UTF-8 text of a hex digest or of the canonical catalog JSON. Verification
 * recomputes that HMAC and compares it in fixed time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BraneRen.Core.Plugins;

/// <summary>
///     Signed local plugin marketplace index.
/// </summary>
public sealed class PluginMarketplaceIndex
{
    public string SchemaVersion { get; init; } = "plugin-market/v1";
    public DateTimeOffset GeneratedAtUtc { get; init; }
    public IReadOnlyList<PluginMarketEntry> Entries { get; init; } = Array.Empty<PluginMarketEntry>();
    public string Signature { get; init; } = string.Empty;
    public string KeyId { get; init; } = string.Empty;

    /// <summary>
    /// Builds the exact text that gets signed: schema version, timestamp and entries sorted by Id
    /// and then Version, in camelCase JSON. Signature is not part of it, so the text can be built
    /// before the signature exists. The sort makes the text independent of the order Entries arrive
    /// in.
    /// </summary>
    public string CanonicalPayload()
    {
        return JsonSerializer.Serialize(new
        {
            schemaVersion = SchemaVersion,
            generatedAtUtc = GeneratedAtUtc,
            entries = Entries.OrderBy(entry => entry.Id, StringComparer.Ordinal).ThenBy(entry => entry.Version, StringComparer.Ordinal)
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    /// <summary>
    /// Bad Base64 in Signature returns false rather than throwing. A decoded value whose length
    /// differs from the 32-byte HMAC also compares false.
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> key)
    {
        try
        {
            var expected = Convert.FromBase64String(Signature);
            var actual = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(CanonicalPayload()));
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// With a version given, only exact matches survive, so the sort has no effect. With null,
    /// entries are ordered highest version first and the newest is returned. No match gives null.
    /// </summary>
    public PluginMarketEntry? Find(string id, string? version = null)
    {
        return Entries.Where(entry => string.Equals(entry.Id, id, StringComparison.Ordinal))
            .Where(entry => version is null || string.Equals(entry.Version, version, StringComparison.Ordinal))
            .OrderByDescending(entry => entry.Version, Comparer<string>.Create(CompareVersions))
            .FirstOrDefault();
    }

    /// <summary>
    /// Compares dot-separated parts numerically when both parse as long, otherwise ordinally.
    /// "1.10" vs "1.9" compares 10 with 9 and ranks 1.10 higher. If the shared parts are equal, the
    /// version with more parts wins, so "1.2.0" ranks above "1.2".
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        var leftParts = left.Split('.');
        var rightParts = right.Split('.');
        for (var i = 0; i < Math.Min(leftParts.Length, rightParts.Length); i++)
        {
            var result = long.TryParse(leftParts[i], out var l) && long.TryParse(rightParts[i], out var r)
                ? l.CompareTo(r)
                : string.CompareOrdinal(leftParts[i], rightParts[i]);
            if (result != 0)
            {
                return result;
            }
        }

        return leftParts.Length.CompareTo(rightParts.Length);
    }
}

/// <summary>
/// Sha256 holds the lowercase hex SHA-256 of the zip file. Signature holds the Base64 HMAC of that
/// hex text.
/// </summary>
public sealed record PluginMarketEntry(
    string Id,
    string Version,
    string PackageUrl,
    string Sha256,
    string Signature,
    string KeyId,
    IReadOnlyList<string> Scopes);

/// <summary>
/// Failures set only the code, message and possibly id and version; both paths stay empty.
/// </summary>
public sealed record PluginPublicationResult(
    bool Published,
    string Code,
    string Message,
    string PluginId = "",
    string Version = "",
    string PackagePath = "",
    string IndexPath = "");

/// <summary>
///     Publishes signed plugin packages and a signed catalog from a local folder.
/// </summary>
public sealed class PluginMarketplacePublisher
{
    public async Task<PluginPublicationResult> PublishDirectoryAsync(
        string pluginDirectory,
        string outputDirectory,
        ReadOnlyMemory<byte> signingKey,
        string keyId,
        string? packageUrlPrefix = null,
        CancellationToken cancellationToken = default)
    {
        // Same 16-byte minimum the verifier's constructor enforces.
        if (signingKey.Length < 16)
        {
            return Failure("market.key_too_short", "Marketplace signing key must be at least 16 bytes");
        }

        if (string.IsNullOrWhiteSpace(keyId))
        {
            return Failure("market.key_id_required", "Marketplace key id is required");
        }

        if (!Directory.Exists(pluginDirectory))
        {
            return Failure("market.source_not_found", "Plugin source directory was not found");
        }

        var source = Path.GetFullPath(pluginDirectory);
        var manifestPath = Path.Combine(source, "braneren-plugin.json");
        if (!File.Exists(manifestPath))
        {
            return Failure("market.manifest_missing", "Plugin manifest is missing");
        }

        // This read sits outside the try block, so I/O errors or cancellation here escape as
        // exceptions instead of becoming failure results.
        var manifest = await ReadManifestAsync(manifestPath, cancellationToken).ConfigureAwait(false);
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Id) || string.IsNullOrWhiteSpace(manifest.Version))
        {
            return Failure("market.manifest_invalid", "Plugin manifest id and version are required");
        }

        // A fresh GUID folder per call keeps concurrent publications from sharing a staging area.
        var staging = Path.Combine(Path.GetTempPath(), "braneren-market", Guid.NewGuid().ToString("N"));
        // Characters outside letters, digits, '-', '.' and '_' become '_'. Id "my plugin" with
        // version "1.0" gives "my_plugin-1.0.zip".
        var packageName = SanitizeFilePart(manifest.Id) + "-" + SanitizeFilePart(manifest.Version) + ".zip";
        var packagePath = Path.Combine(Path.GetFullPath(outputDirectory), packageName);
        var indexPath = Path.Combine(Path.GetFullPath(outputDirectory), "index.json");
        try
        {
            Directory.CreateDirectory(staging);
            Directory.CreateDirectory(Path.GetDirectoryName(packagePath)!);
            CopyDirectory(source, staging);

            var stagedManifestPath = Path.Combine(staging, "braneren-plugin.json");
            var stagedManifestText = await File.ReadAllTextAsync(stagedManifestPath, cancellationToken).ConfigureAwait(false);
            var stagedManifestNode = System.Text.Json.Nodes.JsonNode.Parse(stagedManifestText)?.AsObject()
                ?? throw new InvalidDataException("Plugin manifest is not an object");
            // Existing integrity properties are kept; only these four keys are overwritten.
            var integrity = stagedManifestNode["integrity"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
            integrity["sha256"] = string.Empty;
            integrity["signature"] = string.Empty;
            integrity["keyId"] = keyId;
            integrity["algorithm"] = "hmac-sha256";
            stagedManifestNode["integrity"] = integrity;
            await File.WriteAllTextAsync(
                stagedManifestPath,
                stagedManifestNode.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false),
                cancellationToken).ConfigureAwait(false);

            // The staged tree is digested while sha256 and signature are still empty strings. That
            // is the only point where their values are not yet needed.
            var sha256 = PluginPackageManager.ComputeDirectoryDigest(staging);
            // The HMAC is taken over the UTF-8 text of the digest string, not its raw bytes.
            var packageSignature = Convert.ToBase64String(HMACSHA256.HashData(signingKey.Span, Encoding.UTF8.GetBytes(sha256)));
            integrity["sha256"] = sha256;
            integrity["signature"] = packageSignature;
            await File.WriteAllTextAsync(
                stagedManifestPath,
                stagedManifestNode.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false),
                cancellationToken).ConfigureAwait(false);

            // Writing to a uniquely named temp file and then moving it means packagePath only ever
            // holds a finished archive.
            var temporaryZip = packagePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            System.IO.Compression.ZipFile.CreateFromDirectory(staging, temporaryZip, System.IO.Compression.CompressionLevel.Fastest, false);
            File.Move(temporaryZip, packagePath, true);
            var archiveSha = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(packagePath, cancellationToken).ConfigureAwait(false))).ToLowerInvariant();
            var archiveSignature = Convert.ToBase64String(HMACSHA256.HashData(signingKey.Span, Encoding.UTF8.GetBytes(archiveSha)));
            // A prefix of "plugins/" or "plugins" both give "plugins/my_plugin-1.0.zip". Without a
            // prefix the URL is the bare file name.
            var url = string.IsNullOrWhiteSpace(packageUrlPrefix)
                ? packageName
                : packageUrlPrefix.TrimEnd('/') + "/" + packageName;
            // Scopes are the union of all MCP server scopes, deduplicated and sorted ordinally so
            // the entry is stable between runs.
            var entry = new PluginMarketEntry(
                manifest.Id,
                manifest.Version,
                url,
                archiveSha,
                archiveSignature,
                keyId,
                manifest.Contributes.McpServers.SelectMany(server => server.Scopes).Distinct(StringComparer.Ordinal).OrderBy(scope => scope, StringComparer.Ordinal).ToArray());

            var entries = new List<PluginMarketEntry>();
            if (File.Exists(indexPath))
            {
                // Merge into any existing catalog so independent plugin publications are not discarded.
                try
                {
                    var previous = JsonSerializer.Deserialize<PluginMarketplaceIndex>(
                        await File.ReadAllTextAsync(indexPath, cancellationToken).ConfigureAwait(false),
                        new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    if (previous is not null)
                    {
                        // Every previous entry is kept except one with the same Id and Version,
                        // which the new entry replaces.
                        entries.AddRange(previous.Entries.Where(item => !string.Equals(item.Id, entry.Id, StringComparison.Ordinal) || !string.Equals(item.Version, entry.Version, StringComparison.Ordinal)));
                    }
                }
                catch (JsonException)
                {
                    // The package zip has already been written by this point; only the catalog
                    // update is abandoned.
                    return Failure("market.index_invalid", "Existing marketplace index is not valid JSON");
                }
            }

            entries.Add(entry);
            // Properties are init-only, so the signature is computed from this unsigned copy. A
            // second instance is then built with identical payload fields.
            var unsignedIndex = new PluginMarketplaceIndex
            {
                GeneratedAtUtc = DateTimeOffset.UtcNow,
                Entries = entries.OrderBy(item => item.Id, StringComparer.Ordinal).ThenBy(item => item.Version, StringComparer.Ordinal).ToArray(),
                KeyId = keyId
            };
            var index = new PluginMarketplaceIndex
            {
                SchemaVersion = unsignedIndex.SchemaVersion,
                GeneratedAtUtc = unsignedIndex.GeneratedAtUtc,
                Entries = unsignedIndex.Entries,
                KeyId = keyId,
                Signature = Convert.ToBase64String(HMACSHA256.HashData(signingKey.Span, Encoding.UTF8.GetBytes(unsignedIndex.CanonicalPayload())))
            };
            var indexTemporary = indexPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The index goes through the same temp-file-then-move step as the package, so readers
            // never see a partial index.json.
            await File.WriteAllTextAsync(indexTemporary, JsonSerializer.Serialize(index, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }), new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            File.Move(indexTemporary, indexPath, true);
            return new PluginPublicationResult(true, "published", "Plugin package and signed marketplace index published", manifest.Id, manifest.Version, packagePath, indexPath);
        }
        catch (OperationCanceledException)
        {
            return Failure("market.cancelled", "Marketplace publication was cancelled", manifest.Id, manifest.Version);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or ArgumentException)
        {
            return Failure("market.publish_failed", exception.Message, manifest.Id, manifest.Version);
        }
        finally
        {
            try
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
            }
            catch
            {
                // Temporary staging cleanup failures are ignored.
            }
        }
    }

    /// <summary>
    /// Malformed JSON becomes null, which the caller reports as market.manifest_invalid; file
    /// errors are not caught here.
    /// </summary>
    private static async Task<PluginManifest?> ReadManifestAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return JsonSerializer.Deserialize<PluginManifest>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Directories are created in a first pass, so empty subfolders are reproduced too. Existing
    /// target files are overwritten.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
        }
    }

    private static string SanitizeFilePart(string value)
    {
        // char.IsLetterOrDigit accepts Unicode letters, so non-ASCII letters pass through
        // unchanged.
        return new string(value.Select(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_' ? character : '_').ToArray());
    }

    private static PluginPublicationResult Failure(string code, string message, string id = "", string version = "")
    {
        return new PluginPublicationResult(false, code, message, id, version);
    }
}

/// <summary>
///     Verifies environment-backed HMAC signatures of local plugins.
/// </summary>
public sealed class HmacPluginSignatureVerifier : IPluginSignatureVerifier
{
    private readonly byte[] _key;

    /// <summary>
    /// The key is copied into an owned array, so later changes to the caller's buffer do not affect
    /// verification.
    /// </summary>
    public HmacPluginSignatureVerifier(ReadOnlySpan<byte> key)
    {
        if (key.Length < 16)
        {
            throw new ArgumentException("Plugin signing key must be at least 16 bytes", nameof(key));
        }

        _key = key.ToArray();
    }

    public bool Verify(string digest, string signature, string keyId, string algorithm)
    {
        // The algorithm match ignores case, but the key id must be exactly "env". Packages
        // published under any other keyId are rejected here.
        if (!string.Equals(algorithm, "hmac-sha256", StringComparison.OrdinalIgnoreCase) || !string.Equals(keyId, "env", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            // Recomputes the publisher's scheme, an HMAC over the UTF-8 digest text, and compares
            // it with the decoded signature in fixed time. Malformed Base64 yields false.
            return CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(digest)), Convert.FromBase64String(signature));
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
