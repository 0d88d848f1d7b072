/*
 * Maps the plugin manifest JSON onto nested classes, where each JsonPropertyName fixes the exact
 * key. Every string defaults to empty, Algorithm to "sha256", and every list and nested object to
 * a new instance, so a key left out of the file reads as empty rather than null. Command and Url
 * are the exceptions and stay null. PluginContributions.EnumeratePaths flattens the contributed
 * file lists together with their field names. PluginPermissionScopes holds the fixed set of scope
 * names.
 */
using System.Text.Json.Serialization;

namespace BraneRen.Core.Plugins;

/// <summary>
/// braneren-plugin.json. Names are the exact camelCase keys, since the reader matches them
/// case-sensitively and rejects unknown ones.
/// </summary>
public sealed class PluginManifest
{
    [JsonPropertyName("apiVersion")] public string ApiVersion { get; set; } = string.Empty;
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
    [JsonPropertyName("publisher")] public string Publisher { get; set; } = string.Empty;
    [JsonPropertyName("license")] public string License { get; set; } = string.Empty;
    /// <summary>
    /// Like the other nested objects, Host is never null after construction unless the JSON sets it
    /// to null, so readers can go straight to MinVersion or Platforms.
    /// </summary>
    [JsonPropertyName("host")] public PluginHostCompatibility Host { get; set; } = new();
    [JsonPropertyName("dependencies")] public List<PluginDependency> Dependencies { get; set; } = [];
    [JsonPropertyName("contributes")] public PluginContributions Contributes { get; set; } = new();
    [JsonPropertyName("activation")] public PluginActivation Activation { get; set; } = new();
    [JsonPropertyName("integrity")] public PluginIntegrity Integrity { get; set; } = new();
}

public sealed class PluginHostCompatibility
{
    [JsonPropertyName("minVersion")] public string MinVersion { get; set; } = string.Empty;
    [JsonPropertyName("platforms")] public List<string> Platforms { get; set; } = [];
}

public sealed class PluginDependency
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
}

public sealed class PluginContributions
{
    [JsonPropertyName("skills")] public List<string> Skills { get; set; } = [];
    [JsonPropertyName("prompts")] public List<string> Prompts { get; set; } = [];
    [JsonPropertyName("commands")] public List<string> Commands { get; set; } = [];
    [JsonPropertyName("themes")] public List<string> Themes { get; set; } = [];
    [JsonPropertyName("mcpServers")] public List<PluginMcpServer> McpServers { get; set; } = [];
    [JsonPropertyName("ui")] public PluginUiContributions Ui { get; set; } = new();

    /// <summary>Each contributed file path with the manifest field it came from.</summary>
    public IEnumerable<(string Field, string Path)> EnumeratePaths()
    {
        // Yields skills, prompts, commands and themes in that order, each list in its own order.
        // McpServers and Ui are not enumerated. Because this is an iterator, the lists are read
        // only while the caller enumerates, so changes made before enumeration are seen.
        foreach (var path in Skills) yield return ("contributes.skills", path);
        foreach (var path in Prompts) yield return ("contributes.prompts", path);
        foreach (var path in Commands) yield return ("contributes.commands", path);
        foreach (var path in Themes) yield return ("contributes.themes", path);
    }
}

public sealed class PluginMcpServer
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("transport")] public string Transport { get; set; } = string.Empty;
    /// <summary>
    /// Command and Url stay null when absent, unlike the other strings, which default to empty.
    /// </summary>
    [JsonPropertyName("command")] public string? Command { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("args")] public List<string> Args { get; set; } = [];
    [JsonPropertyName("envRefs")] public List<string> EnvRefs { get; set; } = [];
    [JsonPropertyName("scopes")] public List<string> Scopes { get; set; } = [];
}

public sealed class PluginUiContributions
{
    [JsonPropertyName("panels")] public List<PluginUiPanel> Panels { get; set; } = [];
    [JsonPropertyName("settings")] public List<string> Settings { get; set; } = [];
    [JsonPropertyName("actions")] public List<string> Actions { get; set; } = [];
}

public sealed class PluginUiPanel
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("surface")] public string Surface { get; set; } = string.Empty;
}

public sealed class PluginActivation
{
    [JsonPropertyName("events")] public List<string> Events { get; set; } = [];
}

public sealed class PluginIntegrity
{
    /// <summary>
    /// PluginPackageLoader trims and lowercases this value and drops a leading "sha256:" before
    /// comparing it. For example, " SHA256:AB12 " is compared as "ab12". An empty value means no
    /// integrity is declared.
    /// </summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    /// <summary>
    /// When the signature is not empty, PluginPackageLoader passes it to the signature verifier
    /// together with KeyId, Algorithm and the normalized digest.
    /// </summary>
    [JsonPropertyName("signature")] public string Signature { get; set; } = string.Empty;
    [JsonPropertyName("keyId")] public string KeyId { get; set; } = string.Empty;
    /// <summary>
    /// Stays "sha256" when the manifest omits the key, and is passed to the verifier as given.
    /// </summary>
    [JsonPropertyName("algorithm")] public string Algorithm { get; set; } = "sha256";
}

/// <summary>Scopes an MCP server contributed by a plugin may ask for.</summary>
public static class PluginPermissionScopes
{
    /// <summary>
    /// Uses ordinal comparison, so membership is case-sensitive. For example, "Network" or
    /// "Workspace.Read" is not a member.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        "workspace.read",
        "workspace.write",
        "network",
        "process",
        "secrets",
    };
}
