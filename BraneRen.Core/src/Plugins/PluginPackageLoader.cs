/*
 * Turns one plugin folder into a PluginLoadResult. The manifest reader runs first, followed by
 * fixed checks in this order: id, apiVersion, integrity digest, submitted digest and signature.
 * The first failing check returns a single Error diagnostic with no descriptor. Reader errors
 * become Error diagnostics with a null manifest. The digest and signature checks share one
 * normalized declared digest, so the signature is verified against a digest that has already
 * matched the files.
 */
namespace BraneRen.Core.Plugins;

public sealed record PluginDiagnostic(PluginDiagnosticSeverity Severity, string Code, string Message);

public sealed record PluginDescriptor(string Id, string Version, string RootPath, PluginRuntimeState State);

public sealed record PluginLoadResult(PluginDescriptor? Descriptor, PluginManifest? Manifest, IReadOnlyList<PluginDiagnostic> Diagnostics)
{
    /// <summary>
    /// True only when a descriptor exists and no diagnostic is an Error. Every failure path in the
    /// loader leaves the descriptor null.
    /// </summary>
    public bool Succeeded => Descriptor is not null && Diagnostics.All(d => d.Severity != PluginDiagnosticSeverity.Error);
}

/// <summary>
/// Loads one unpacked plugin folder: reads its manifest, checks the expected id and API version,
/// the directory digest against integrity.sha256 (and a digest the submitter gave) and the
/// signature over that digest.
/// </summary>
public sealed class PluginPackageLoader
{
    private readonly PluginManifestReader _reader;
    private readonly string _expectedPluginId;
    private readonly int _apiMajorVersion;
    private readonly IPluginSignatureVerifier? _signatureVerifier;
    private readonly string? _submittedDigest;
    private readonly bool _requireIntegrity;
    private readonly bool _requireSignature;

    /// <summary>
    /// Only the reader is null-checked. Requiring a signature also makes integrity.sha256
    /// mandatory, because an empty declared digest fails when requireSignature is set.
    /// </summary>
    public PluginPackageLoader(PluginManifestReader reader, string expectedPluginId, int apiMajorVersion,
        IPluginSignatureVerifier? signatureVerifier, string? submittedDigest = null,
        bool requireIntegrity = false, bool requireSignature = false)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _expectedPluginId = expectedPluginId;
        _apiMajorVersion = apiMajorVersion;
        _signatureVerifier = signatureVerifier;
        _submittedDigest = submittedDigest;
        _requireIntegrity = requireIntegrity;
        _requireSignature = requireSignature;
    }

    public PluginLoadResult LoadDirectory(string pluginRoot)
    {
        // A failed read returns every reader error as an Error diagnostic and no manifest.
        var read = _reader.ReadDirectory(pluginRoot);
        if (!read.Success)
            return Fail(null, read.Errors.Select(e => new PluginDiagnostic(PluginDiagnosticSeverity.Error, e.Code, e.Message)).ToArray());
        var manifest = read.Manifest;
        if (!string.Equals(manifest.Id, _expectedPluginId, StringComparison.Ordinal))
            return Fail(manifest, Error("plugin.id_mismatch", $"Plugin id '{manifest.Id}' does not match '{_expectedPluginId}'"));
        // The value must be exactly "braneren.io/plugin/v" followed by the major number. With
        // apiMajorVersion 1, only "braneren.io/plugin/v1" passes, so "v1.0" or "V1" is rejected.
        if (!string.Equals(manifest.ApiVersion, "braneren.io/plugin/v" + _apiMajorVersion, StringComparison.Ordinal))
            return Fail(manifest, Error("plugin.api_version", "Unsupported apiVersion '" + manifest.ApiVersion + "'"));

        var declared = manifest.Integrity.Sha256.Trim().ToLowerInvariant();
        if (declared.StartsWith("sha256:", StringComparison.Ordinal)) declared = declared["sha256:".Length..];
        if (declared.Length == 0)
        {
            // An empty declared digest passes only when nothing asks for integrity: no
            // requireIntegrity, no requireSignature and no non-blank submitted digest.
            if (_requireIntegrity || _requireSignature || !string.IsNullOrWhiteSpace(_submittedDigest))
                return Fail(manifest, Error("plugin.integrity_required", "integrity.sha256 is required"));
        }
        else
        {
            var actual = PluginPackageManager.ComputeDirectoryDigest(read.RootPath);
            // Compared ordinally against the lowercased declared text, so the computed digest must
            // match it character for character.
            if (!string.Equals(actual, declared, StringComparison.Ordinal))
                return Fail(manifest, Error("plugin.integrity_mismatch", "Plugin files do not match integrity.sha256"));
            // The submitted digest is trimmed and compared ignoring case, but no "sha256:" prefix
            // is removed from it. It is checked only when a declared digest exists.
            if (!string.IsNullOrWhiteSpace(_submittedDigest) && !string.Equals(actual, _submittedDigest.Trim(), StringComparison.OrdinalIgnoreCase))
                return Fail(manifest, Error("plugin.digest_mismatch", "Plugin files do not match the submitted digest"));
        }

        // If the signature is absent, the package passes unless a signature is required. If a
        // signature is present but no verifier is set, it passes unchecked unless one is required.
        // With a verifier, the signature must verify against the declared digest, and an empty
        // declared digest always fails.
        if (string.IsNullOrWhiteSpace(manifest.Integrity.Signature))
        {
            if (_requireSignature)
                return Fail(manifest, Error("plugin.signature_required", "A signed plugin package is required"));
        }
        else if (_signatureVerifier is null)
        {
            if (_requireSignature)
                return Fail(manifest, Error("plugin.signature_unverifiable", "No signature verifier is configured"));
        }
        else if (declared.Length == 0 || !_signatureVerifier.Verify(declared, manifest.Integrity.Signature, manifest.Integrity.KeyId, manifest.Integrity.Algorithm))
        {
            return Fail(manifest, Error("plugin.signature_invalid", "Plugin signature verification failed"));
        }

        // Success carries the manifest's id and version, the reader's root path, the Ready state
        // and no diagnostics.
        return new PluginLoadResult(new PluginDescriptor(manifest.Id, manifest.Version, read.RootPath, PluginRuntimeState.Ready), manifest, []);
    }

    private static PluginDiagnostic[] Error(string code, string message) => [new(PluginDiagnosticSeverity.Error, code, message)];

    private static PluginLoadResult Fail(PluginManifest? manifest, IReadOnlyList<PluginDiagnostic> diagnostics) => new(null, manifest, diagnostics);
}
