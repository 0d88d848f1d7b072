using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraneRen.Core.Interfaces;

/// <summary>Durable local artifact store for large streamed tool payloads.</summary>
/// <remarks>
/// Payloads are immutable, addressed with a SHA-256-derived ASCII key under a configuration-rooted
/// directory, and written via a temporary file followed by an atomic replace so a crash never exposes
/// a partially written artifact. Reads are offset based and bounded, with an opaque base64url token
/// encoding the last confirmed offset, artifact id, and tenant; a malformed or cross-tenant token is
/// rejected without revealing payload bytes.
/// </remarks>
public sealed class FileToolArtifactStore : IToolArtifactStore
{
    /// <summary>Default maximum number of payload bytes returned per page.</summary>
    public const int DefaultPageSize = 65536;

    /// <summary>Largest accepted explicit page size.</summary>
    public const int MaxPageSize = 4 * 1024 * 1024;

    private readonly string _root;
    /// <summary>Absolute, created root directory owned by this store.</summary>
    public string RootDirectory => _root;

    /// <summary>Payload layout version written into and required from continuation tokens.</summary>
    private const int ContinuationTokenVersion = 1;
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    /// <summary>Creates the store rooted at <paramref name="root"/>, creating the directory if needed.</summary>
    public FileToolArtifactStore(string root)
    {
        // The root is resolved once against the current directory, so later changes to the working
        // directory do not move the store.
        _root = Path.GetFullPath(root ?? throw new ArgumentNullException(nameof(root)));

        Directory.CreateDirectory(_root);
    }

    /// <summary>Persists <paramref name="artifact"/> payload under its addressed key, atomically.</summary>
    public async Task<ToolArtifact> PutAsync(
        ToolArtifact artifact,
        Stream content,
        string? tenantId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(content);

        if (string.IsNullOrWhiteSpace(artifact.ArtifactId))
        {
            throw new ArgumentException("ArtifactId is required.", nameof(artifact));
        }

        // Artifacts originating from a prior GetAsync/ReadPageAsync remain bound to the tenant that
        // created them; a different (or absent versus present) caller identity is rejected up front so
        // an artifact cannot be re-stamped or metadata replaced under another context.
        if (artifact.TenantId is not null && !string.Equals(artifact.TenantId, tenantId, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("Artifact tenant does not match the caller.");
        }

        // An id already stored under another tenant cannot be replaced from a different context.
        var existing = await ReadMetadataAsync(artifact.ArtifactId, cancellationToken).ConfigureAwait(false);
        if (existing is not null && !TenantMatches(existing, artifact.TenantId ?? tenantId))
        {
            throw new UnauthorizedAccessException("Artifact tenant does not match the caller.");
        }

        var safe = SafeId(artifact.ArtifactId);
        var dataPath = Path.Combine(_root, safe + ".bin");
        var metadataPath = Path.Combine(_root, safe + ".json");
        // A random suffix gives each call its own temp names, so concurrent puts of the same id
        // never share a temp file. CreateNew fails instead of overwriting.
        var dataTemp = dataPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var metadataTemp = metadataPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            long length = 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(dataTemp, FileMode.CreateNew, FileAccess.Write, FileShare.None, DefaultPageSize, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buffer = new byte[DefaultPageSize];
                int read;
                while ((read = await content.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    length += read;
                }

                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The computed digest is used only when the artifact carries no Digest of its own.
            var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            var stored = new ToolArtifact
            {
                ArtifactId = artifact.ArtifactId,
                TenantId = artifact.TenantId ?? tenantId,
                WorkspaceId = artifact.WorkspaceId,
                Kind = artifact.Kind,
                Name = artifact.Name,
                MediaType = artifact.MediaType,
                Uri = string.IsNullOrWhiteSpace(artifact.Uri) ? "artifact://" + artifact.ArtifactId : artifact.Uri,
                Digest = string.IsNullOrWhiteSpace(artifact.Digest) ? digest : artifact.Digest,
                Length = length,
                IsComplete = true,
                Preview = artifact.Preview,
                CreatedAtUtc = artifact.CreatedAtUtc ?? DateTimeOffset.UtcNow
            };

            await File.WriteAllTextAsync(metadataTemp, JsonSerializer.Serialize(stored, _json), cancellationToken).ConfigureAwait(false);
            // The payload is moved into place before its metadata, so the metadata file for a new
            // artifact never appears before its payload. Reads and maintenance both start from the
            // metadata file.
            File.Move(dataTemp, dataPath, overwrite: true);
            File.Move(metadataTemp, metadataPath, overwrite: true);
            return stored;
        }
        finally
        {
            // After a successful move the temp files no longer exist, so these calls only remove
            // leftovers from a failed or cancelled write.
            TryDelete(dataTemp);
            TryDelete(metadataTemp);
        }
    }

    /// <summary>
    /// Deletes payloads older than the retention window, then evicts the oldest payloads per tenant
    /// and then globally until the quota and size limits hold. Returns counts and the bytes
    /// retained per tenant.
    /// </summary>
    public async Task<ToolArtifactMaintenanceResult> CollectGarbageAsync(
        ToolArtifactMaintenanceOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // FileShare.None makes this an exclusive lock, so a second pass running at the same time
        // fails to open it instead of waiting. The lock file does not match "*.json" and is never
        // scanned as an artifact.
        await using var maintenanceLock = new FileStream(
            Path.Combine(_root, ".artifact-gc.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None,
            1,
            FileOptions.Asynchronous);

        var artifacts = new List<(string MetadataPath, string DataPath, ToolArtifact Artifact, long Length, DateTimeOffset Created)>();
        // Only metadata files are scanned. Temp files end in ".tmp" and are never matched.
        foreach (var metadataPath in Directory.EnumerateFiles(_root, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ToolArtifact? artifact;
            try
            {
                await using var input = new FileStream(
                    metadataPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite,
                    16384,
                    FileOptions.Asynchronous);
                artifact = await JsonSerializer.DeserializeAsync<ToolArtifact>(input, _json, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Corrupt or partially written metadata cannot identify a safe payload; keep it intact
                // rather than guessing about tenant ownership or deleting an unrelated file.
                continue;
            }

            if (artifact is null || string.IsNullOrWhiteSpace(artifact.ArtifactId))
            {
                continue;
            }

            var dataPath = Path.Combine(_root, SafeId(artifact.ArtifactId) + ".bin");
            // A missing payload counts as 0 bytes. Its metadata can still expire but does nothing
            // to bring a quota down.
            var length = File.Exists(dataPath) ? new FileInfo(dataPath).Length : 0L;
            var created = artifact.CreatedAtUtc ?? File.GetLastWriteTimeUtc(metadataPath);
            artifacts.Add((metadataPath, dataPath, artifact, length, created));
        }

        var tenantQuotas = options.TenantQuotas
            ?? new Dictionary<string, long>(StringComparer.Ordinal);
        static string TenantKey(
            (string MetadataPath, string DataPath, ToolArtifact Artifact, long Length, DateTimeOffset Created) entry)
            => entry.Artifact.TenantId ?? string.Empty;
        var tenantTotals = artifacts
            .GroupBy(TenantKey, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.Sum(static entry => entry.Length), StringComparer.Ordinal);
        var delete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in artifacts)
        {
            // A zero or negative Retention turns off age expiry. With Now at 12:00 and Retention
            // of 1 hour, entries created before 11:00 are marked.
            if (options.Retention > TimeSpan.Zero && entry.Created < options.Now - options.Retention)
            {
                delete.Add(entry.MetadataPath);
            }
        }

        foreach (var tenant in artifacts.GroupBy(TenantKey, StringComparer.Ordinal))
        {
            if (!tenantQuotas.TryGetValue(tenant.Key, out var quota) || quota <= 0)
            {
                continue;
            }

            // Entries already marked as expired are left out, so they count as reclaimed before
            // any quota eviction.
            var remaining = tenant.Where(entry => !delete.Contains(entry.MetadataPath)).Sum(static entry => entry.Length);
            if (remaining <= quota)
            {
                continue;
            }

            // Evict oldest first until the tenant is back within its quota.
            foreach (var entry in tenant.OrderBy(static entry => entry.Created))
            {
                if (remaining <= quota)
                {
                    break;
                }

                if (delete.Add(entry.MetadataPath))
                {
                    remaining -= entry.Length;
                }
            }
        }

        // The global limit runs last, across all tenants, oldest first. It only adds to entries
        // already marked by expiry or quotas.
        if (options.MaxBytes > 0)
        {
            var remaining = artifacts.Where(entry => !delete.Contains(entry.MetadataPath)).Sum(static entry => entry.Length);
            foreach (var entry in artifacts.OrderBy(static entry => entry.Created))
            {
                if (remaining <= options.MaxBytes)
                {
                    break;
                }

                if (delete.Add(entry.MetadataPath))
                {
                    remaining -= entry.Length;
                }
            }
        }

        long reclaimed = 0;
        foreach (var metadataPath in delete)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = artifacts.First(item => string.Equals(item.MetadataPath, metadataPath, StringComparison.OrdinalIgnoreCase));
            reclaimed += entry.Length;
            TryDelete(entry.DataPath);
            TryDelete(entry.MetadataPath);
        }

        // The result is clamped so the retained size is never reported as negative.
        var retained = Math.Max(0, artifacts.Sum(static entry => entry.Length) - reclaimed);
        var totalsByTenant = tenantTotals.Keys.ToArray();
        foreach (var key in totalsByTenant)
        {
            // Totals are recomputed only for tenants seen in this scan and exclude every marked
            // entry.
            tenantTotals[key] = artifacts
                .Where(entry => string.Equals(entry.Artifact.TenantId ?? string.Empty, key, StringComparison.Ordinal))
                .Where(entry => !delete.Contains(entry.MetadataPath))
                .Sum(static entry => entry.Length);
        }

        return new ToolArtifactMaintenanceResult(
            artifacts.Count,
            delete.Count,
            reclaimed,
            retained,
            tenantTotals);
    }

    /// <summary>Reads metadata for an artifact scoped to <paramref name="tenantId"/>; null when absent or cross-tenant.</summary>
    public async Task<ToolArtifact?> GetAsync(string artifactId, string? tenantId = null, CancellationToken cancellationToken = default)
    {
        var metadata = await ReadMetadataAsync(artifactId, cancellationToken).ConfigureAwait(false);
        if (metadata is null || !TenantMatches(metadata, tenantId))
        {
            return null;
        }

        return metadata;
    }

    /// <summary>
    /// Reads up to <paramref name="pageSize"/> bytes starting at the offset encapsulated in
    /// <paramref name="continuationToken"/> (absent or empty means offset 0), isolated to
    /// <paramref name="tenantId"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The requested page size exceeds the accepted range.</exception>
    /// <exception cref="InvalidDataException">The token is malformed, from an incompatible version, or belongs to another artifact/tenant, or the resulting offset exceeds the payload length.</exception>
    public async Task<ToolArtifactPage?> ReadPageAsync(
        string artifactId,
        int pageSize,
        string? continuationToken = null,
        string? tenantId = null,
        CancellationToken cancellationToken = default)
    {
        if (pageSize is <= 0 or > MaxPageSize)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize), $"Page size must be between 1 and {MaxPageSize}.");
        }

        var metadata = await ReadMetadataAsync(artifactId, cancellationToken).ConfigureAwait(false);
        if (metadata is null || !TenantMatches(metadata, tenantId))
        {
            return null;
        }

        var offset = DecodeOffset(continuationToken, artifactId, tenantId);
        var payload = Path.Combine(_root, SafeId(artifactId) + ".bin");

        await using var input = new FileStream(payload, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultPageSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // An offset equal to the length is accepted and yields an empty page. Only offsets past
        // the end are rejected.
        if (offset > input.Length)
        {
            throw new InvalidDataException("Artifact continuation offset is outside the payload.");
        }

        input.Position = offset;
        // The cast cannot overflow because pageSize is at most MaxPageSize.
        var count = (int)Math.Min(pageSize, input.Length - offset);
        var bytes = new byte[count];
        var read = 0;
        while (read < bytes.Length)
        {
            var n = await input.ReadAsync(bytes.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (n == 0)
            {
                break;
            }

            read += n;
        }

        // The file can end earlier than the length seen at open, so the buffer is trimmed to the
        // bytes actually read.
        if (read != bytes.Length)
        {
            Array.Resize(ref bytes, read);
        }

        var next = offset + read;
        // No token is issued once the page reaches the end. With a 150000-byte payload and
        // 65536-byte pages, the offsets are 0, 65536 and 131072, and the third page holds 18928
        // bytes with a null token.
        var token = next < input.Length ? EncodeOffset(artifactId, tenantId, next) : null;
        return new ToolArtifactPage(metadata, bytes, offset, input.Length, token);
    }

    private async Task<ToolArtifact?> ReadMetadataAsync(string artifactId, CancellationToken cancellationToken)
    {
        var metadataPath = Path.Combine(_root, SafeId(artifactId) + ".json");
        if (!File.Exists(metadataPath))
        {
            return null;
        }

        await using var input = new FileStream(metadataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 16384, FileOptions.Asynchronous);
        return await JsonSerializer.DeserializeAsync<ToolArtifact>(input, _json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Restricts reads to the artifact's bound tenant so cross-tenant callers never see data.</summary>
    private static bool TenantMatches(ToolArtifact artifact, string? tenantId)
    {
        // A blank TenantId is treated as untenanted. Such an artifact is readable only by a caller
        // with a null or blank tenant.
        if (!string.IsNullOrWhiteSpace(artifact.TenantId))
        {
            return string.Equals(artifact.TenantId, tenantId, StringComparison.Ordinal);
        }

        return string.IsNullOrWhiteSpace(tenantId);
    }

    // Hex SHA-256 digest is an opaque, filesystem-safe ASCII key derived from the caller's artifact
    // identifier (no truncation or delimiter collisions) and needs no path-escape handling.
    private static string SafeId(string artifactId)
    {
        // This check also runs on reads, so an id that is blank or longer than 256 characters
        // throws here instead of returning null.
        if (string.IsNullOrWhiteSpace(artifactId) || artifactId.Length > 256)
        {
            throw new ArgumentException("Invalid artifact id.", nameof(artifactId));
        }

        // The key is always 64 lowercase hex characters. ".bin" and ".json" files share it.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(artifactId))).ToLowerInvariant();
    }

    private static string EncodeOffset(string artifactId, string? tenantId, long offset)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { v = ContinuationTokenVersion, id = artifactId, tenant = tenantId, offset });
        // Padding is trimmed and '+' and '/' become '-' and '_', so the token is base64url. For
        // example, a 10-byte payload gives 16 base64 characters ending in "==" and a 14-character
        // token.
        return Convert.ToBase64String(payload).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static long DecodeOffset(string? token, string artifactId, string? tenantId)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return 0;
        }

        try
        {
            var base64 = token.Replace('-', '+').Replace('_', '/');
            // This restores the trimmed padding. A 14-character token gets (4 - 2) % 4 = 2 '='
            // characters, and a 16-character token gets none.
            base64 += new string('=', (4 - base64.Length % 4) % 4);
            using var document = JsonDocument.Parse(Convert.FromBase64String(base64));
            var root = document.RootElement;
            // Version, artifact id and tenant must all match the request. A JSON null tenant reads
            // back as null, so it matches only a null tenantId. A missing property throws and is
            // reported below as an invalid token.
            if (root.GetProperty("v").GetInt32() != ContinuationTokenVersion
                || !string.Equals(root.GetProperty("id").GetString(), artifactId, StringComparison.Ordinal)
                || !string.Equals(root.GetProperty("tenant").GetString(), tenantId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Artifact continuation token scope mismatch.");
            }

            return root.GetProperty("offset").GetInt64();
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new InvalidDataException("Invalid artifact continuation token.", exception);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup.
        }
    }
}
