/*
 * Installs plugin packages from zip files into one folder per plugin id under an install root.
 * InstallAsync checks the file size and extracts the archive into a fresh staging folder,
 * enforcing limits on paths, entry count and size. It then validates the manifest and the package
 * through the loader. Next it swaps the staged folder into place, moving any existing plugin
 * folder into a rollback folder first. It recomputes the directory digest after the move and
 * restores the previous folder if the digest no longer matches the manifest. Installs on one
 * instance run one at a time under a shared lock, and the caught exception types come back as
 * coded failure results.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraneRen.Core.Plugins;

/// <summary>
/// Outcome of an install: Code is an upper-case token such as PACKAGE_INSTALLED, and BackupPath
/// names where a replaced plugin folder is kept.
/// </summary>
public sealed record PluginPackageOperationResult(
    bool Success,
    string Code,
    string Message,
    string PluginId = "",
    string Version = "",
    string BackupPath = "");

/// <summary>Hostile zip-input-safe package installer with rollback and optional signature verification.</summary>
public sealed class PluginPackageManager
{
    /// <summary>
    /// Largest accepted zip file: 128 MiB, which is 134,217,728 bytes; empty files are rejected
    /// too.
    /// </summary>
    public const long MaxPackageBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Cap on the summed uncompressed lengths of all entries, checked while extracting.
    /// </summary>
    public const long MaxExpandedBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Upper bound on the entry count; an archive with no entries is also rejected.
    /// </summary>
    public const int MaxPackageEntries = 10_000;
    private readonly string _installRoot;
    private readonly PluginManifestReader _reader;
    private readonly IPluginSignatureVerifier? _signatureVerifier;
    private readonly bool _requireSignature;
    /// <summary>
    /// Held for a whole install, so two installs on this instance never work on staging, rollback
    /// or destination folders at the same time.
    /// </summary>
    private readonly object _gate = new();

    public PluginPackageManager(string installRoot, PluginManifestReader? reader = null,
        IPluginSignatureVerifier? signatureVerifier = null, bool requireSignature = false)
    {
        if (string.IsNullOrWhiteSpace(installRoot)) throw new ArgumentException("Plugin install root is required", nameof(installRoot));
        // Stored as a full path so later containment checks compare absolute paths.
        _installRoot = Path.GetFullPath(installRoot);
        Directory.CreateDirectory(_installRoot);
        _reader = reader ?? new();
        _signatureVerifier = signatureVerifier;
        _requireSignature = requireSignature;
    }

    public string InstallRoot => _installRoot;

    /// <summary>
    /// Missing, empty or oversized files and invalid manifests or packages come back as failure
    /// results; a blank path throws instead.
    /// </summary>
    public async Task<PluginPackageOperationResult> InstallAsync(string packagePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(packagePath)) throw new ArgumentException("Package path is required", nameof(packagePath));
        var source = Path.GetFullPath(packagePath);
        if (!File.Exists(source)) return Failure("PACKAGE_NOT_FOUND", "Package file was not found");
        var size = new FileInfo(source).Length;
        if (size <= 0 || size > MaxPackageBytes) return Failure("PACKAGE_SIZE_INVALID", "Package size is outside the supported range");

        // The async body runs in Task.Run and is waited on synchronously, because await is not
        // allowed inside a lock block.
        lock (_gate)
        {
            // Each call gets its own staging and rollback folders, named by a new GUID and placed
            // under the install root, so the later Directory.Move calls stay inside that root.
            var stagingRoot = Path.Combine(_installRoot, ".staging", Guid.NewGuid().ToString("N"));
            var backupRoot = Path.Combine(_installRoot, ".rollback", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingRoot);
            Directory.CreateDirectory(backupRoot);
            try
            {
                return Task.Run(async () =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await ExtractSafeAsync(source, stagingRoot, cancellationToken).ConfigureAwait(false);
                    var manifestPath = Path.Combine(stagingRoot, PluginManifestReader.ManifestFileName);
                    if (!File.Exists(manifestPath)) return Failure("MANIFEST_MISSING", "Package manifest is missing");
                    var read = _reader.ReadFile(manifestPath);
                    if (!read.Success || read.Manifest is null) return Failure("MANIFEST_INVALID", string.Join("; ", read.Errors.Select(e => e.Message)));

                    // The loader re-checks the staged folder with integrity required, and it
                    // requires a signature only when the manager was built with requireSignature.
                    var loader = new PluginPackageLoader(_reader, read.Manifest.Id, 1, _signatureVerifier,
                        submittedDigest: null, requireIntegrity: true, requireSignature: _requireSignature);
                    var loaded = loader.LoadDirectory(stagingRoot);
                    if (!loaded.Succeeded || loaded.Descriptor is null || loaded.Manifest is null)
                        return Failure("PACKAGE_INVALID", string.Join("; ", loaded.Diagnostics.Select(d => d.Message)), read.Manifest.Id, read.Manifest.Version);

                    var manifest = loaded.Manifest;
                    // Throws ArgumentException for an unusable id; that type is not in the catch
                    // filters below, so it reaches the caller.
                    var destination = ResolvePluginPath(manifest.Id);
                    var oldExists = Directory.Exists(destination);
                    // An existing install is moved aside to backupRoot/previous before the new
                    // folder takes its place.
                    if (oldExists) Directory.Move(destination, Path.Combine(backupRoot, "previous"));
                    try
                    {
                        Directory.Move(stagingRoot, destination);
                        // The digest is recomputed after the move and compared with the normalized
                        // sha256 from the manifest, so a change between validation and the move is
                        // detected.
                        var actualDigest = ComputeDirectoryDigest(destination);
                        if (!string.Equals(actualDigest, NormalizeDigest(manifest.Integrity!.Sha256), StringComparison.OrdinalIgnoreCase))
                        {
                            TryDelete(destination);
                            // On a mismatch the new folder is removed and the previous one, if
                            // there is one, is moved back.
                            if (Directory.Exists(Path.Combine(backupRoot, "previous"))) Directory.Move(Path.Combine(backupRoot, "previous"), destination);
                            return Failure("PACKAGE_DIGEST_RACE", "Package changed during installation");
                        }
                        // BackupPath is reported even when nothing was replaced; in that case the
                        // finally block deletes the empty rollback folder.
                        return new PluginPackageOperationResult(true, "PACKAGE_INSTALLED", "Plugin package installed", manifest.Id, manifest.Version, Path.Combine(backupRoot, "previous"));
                    }
                    catch when (oldExists)
                    {
                        // Runs only when an old folder was moved aside: the partial new folder is
                        // deleted and the old one is restored before rethrowing.
                        TryDelete(destination);
                        var previous = Path.Combine(backupRoot, "previous");
                        if (Directory.Exists(previous)) Directory.Move(previous, destination);
                        throw;
                    }
                }, cancellationToken).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Cancellation before or during extraction ends here as a failure result, not an
                // exception.
                return Failure("PACKAGE_INSTALL_CANCELLED", "Plugin package installation was cancelled");
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Archive, file system and access errors from extraction or moves become
                // PACKAGE_UNSAFE, carrying the exception message.
                return Failure("PACKAGE_UNSAFE", ex.Message);
            }
            finally
            {
                // After a successful move the staging path no longer exists, so this delete does
                // nothing then.
                TryDelete(stagingRoot);
                // The rollback folder is kept only while it still holds a previous version.
                if (!Directory.Exists(Path.Combine(backupRoot, "previous"))) TryDelete(backupRoot);
            }
        }
    }

    /// <summary>
    /// Only letters, digits, '-', '.' and '_' are allowed, so 'my.plugin_1' passes and 'a/b' is
    /// rejected.
    /// </summary>
    private string ResolvePluginPath(string pluginId)
    {
        if (string.IsNullOrWhiteSpace(pluginId) || pluginId.Any(c => !char.IsLetterOrDigit(c) && c is not ('-' or '.' or '_')))
            throw new ArgumentException("Plugin id is invalid", nameof(pluginId));
        var path = Path.GetFullPath(Path.Combine(_installRoot, pluginId));
        // An id such as '..' passes the character filter but resolves to the parent folder, which
        // this containment check rejects.
        if (!IsWithin(path, _installRoot)) throw new ArgumentException("Plugin path escapes install root");
        return path;
    }

    /// <summary>
    /// The first unsafe entry aborts extraction with InvalidDataException; files already written
    /// stay in staging for the caller to delete.
    /// </summary>
    private static async Task ExtractSafeAsync(string package, string staging, CancellationToken ct)
    {
        using var archive = ZipFile.OpenRead(package);
        if (archive.Entries.Count == 0 || archive.Entries.Count > MaxPackageEntries)
            throw new InvalidDataException("Plugin package entry count is outside the supported range");
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Zip names use '/', so they are converted to the local separator before their
            // segments are checked.
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            // Rooted names and any '..' segment are refused before any destination path is built.
            if (Path.IsPathRooted(relative) || relative.Split(Path.DirectorySeparatorChar).Any(p => p == ".."))
                throw new InvalidDataException("Plugin package contains a path traversal entry");
            // Folders named .rollback are left out of the directory digest, so packages may not contain them.
            if (relative.Contains(Path.Combine(".rollback", ""), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Plugin package contains a reserved .rollback folder");
            // Uses each entry's declared uncompressed length; checked arithmetic throws on
            // overflow instead of wrapping.
            expanded = checked(expanded + entry.Length);
            if (expanded > MaxExpandedBytes) throw new InvalidDataException("Plugin package expands beyond the supported limit");
            var destination = Path.GetFullPath(Path.Combine(staging, relative));
            // Second guard: the resolved full path must still fall inside the staging folder.
            if (!IsWithin(destination, staging)) throw new InvalidDataException("Plugin package escapes staging root");
            // An entry with an empty Name is a directory entry, because its full name ends in a
            // separator.
            if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(destination);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using var input = entry.Open();
                // CreateNew makes a repeated entry name fail with IOException instead of
                // overwriting the earlier file.
                await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await input.CopyToAsync(output, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Hashes files in ordinal order of relative path; each file adds its '/'-separated relative
    /// path and a newline, then its bytes, so renames change the digest as well as content edits.
    /// </summary>
    public static string ComputeDirectoryDigest(string root)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(path => !path.Contains(Path.Combine(".rollback", ""), StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => Path.GetRelativePath(root, path), StringComparer.Ordinal))
        {
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            var pathBytes = Encoding.UTF8.GetBytes(relative + "\n");
            hash.AppendData(pathBytes);
            // The manifest's own integrity fields are blanked before hashing, so the sha256 stored
            // in the manifest can describe the folder that contains it.
            var content = string.Equals(relative, "braneren-plugin.json", StringComparison.Ordinal)
                ? NormalizeManifestIntegrity(File.ReadAllBytes(file))
                : File.ReadAllBytes(file);
            hash.AppendData(content);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the input unchanged when it is not JSON or has no integrity object; otherwise it
    /// re-serializes the manifest indented, so formatting differences do not change the digest.
    /// </summary>
    private static byte[] NormalizeManifestIntegrity(byte[] bytes)
    {
        try
        {
            var node = JsonNode.Parse(bytes)?.AsObject();
            if (node?["integrity"] is not JsonObject integrity) return bytes;
            integrity["sha256"] = "";
            integrity["signature"] = "";
            integrity["keyId"] = "";
            integrity["algorithm"] = "hmac-sha256";
            return Encoding.UTF8.GetBytes(node.ToJsonString(new() { WriteIndented = true }));
        }
        catch (JsonException) { return bytes; }
    }

    /// <summary>
    /// Example: ' AB-CD ' becomes 'abcd', which matches the lowercase hex from
    /// ComputeDirectoryDigest.
    /// </summary>
    private static string NormalizeDigest(string value) => value.Trim().Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
    /// <summary>
    /// True when path equals root or lies below it, compared case-insensitively; the appended
    /// separator keeps '/plugins-x' from matching the root '/plugins'.
    /// </summary>
    private static bool IsWithin(string path, string root)
    {
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        return full.Equals(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
    }
    private static PluginPackageOperationResult Failure(string code, string message, string id = "", string version = "") => new(false, code, message, id, version);
    /// <summary>
    /// Best-effort recursive delete; any failure is ignored, so cleanup cannot replace the result
    /// already chosen.
    /// </summary>
    private static void TryDelete(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { } }
}
