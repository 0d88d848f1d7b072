/*
 * Plugin API version string, diagnostic severities, runtime and source kinds, and a signature
 * verifier contract.
 */
using System.Text.Json;

namespace BraneRen.Core.Plugins;

public static class PluginApiVersions
{
    public const string V1 = "braneren.io/plugin/v1";
}

public enum PluginDiagnosticSeverity
{
    Info,
    Warning,
    Error
}

public enum PluginRuntimeState
{
    Discovered,
    Disabled,
    Ready,
    Degraded,
    Failed
}

public enum PluginSourceKind
{
    Builtin,
    Installed,
    Workspace,
    Developer
}

public interface IPluginSignatureVerifier
{
    /// <summary>
    /// Gives a yes-or-no verdict for the digest against the signature, key id and algorithm.
    /// </summary>
    bool Verify(string digest, string signature, string keyId, string algorithm);
}
