/*
 * Reads a plugin manifest file named braneren-plugin.json, checks it in stages, and returns either
 * the parsed manifest or a list of coded errors. ReadDirectory resolves a plugin folder and hands
 * off to ReadFile. ReadFile enforces a size cap and parses raw JSON. It then rejects duplicate
 * keys and missing root fields before strict deserialization. Afterwards NormalizeManifest
 * replaces every null member with an empty default, so the Validate helpers can walk collections
 * without null checks. Those helpers append to one shared error list instead of stopping at the
 * first problem.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BraneRen.Core.Plugins
{
    /// <summary>
    /// Code is the stable machine-readable identifier, such as "plugin.semver". Field is a dotted
    /// JSON path like "host.minVersion" or "a[0].b", and stays empty when the error is about the
    /// file rather than a field.
    /// </summary>
    public sealed record PluginManifestError(string Code, string Message, string Field = "");

    /// <summary>
    /// Immutable outcome of a read. It can only be built through Valid or Invalid, so a manifest
    /// and a non-empty error list never come together from these factories.
    /// </summary>
    public sealed class PluginManifestReadResult
    {
        private PluginManifestReadResult(string rootPath, PluginManifest manifest, IReadOnlyList<PluginManifestError> errors)
        {
            RootPath = rootPath;
            Manifest = manifest;
            Errors = errors;
        }

        public string RootPath { get; }
        public PluginManifest Manifest { get; }
        public IReadOnlyList<PluginManifestError> Errors { get; }
        /// <summary>
        /// Needs both conditions, because Invalid stores a null Manifest while Valid stores an
        /// empty error array.
        /// </summary>
        public bool Success => Manifest is not null && Errors.Count == 0;

        public static PluginManifestReadResult Valid(string rootPath, PluginManifest manifest)
            => new(rootPath, manifest, Array.Empty<PluginManifestError>());

        /// <summary>
        /// Copies the errors into an array, so later changes to the caller's list do not show up in
        /// the result.
        /// </summary>
        public static PluginManifestReadResult Invalid(string? rootPath, IEnumerable<PluginManifestError> errors)
            => new(rootPath, null, errors.ToArray());
    }

    public sealed class PluginManifestReader
    {
        /// <summary>
        /// Used by ReadDirectory to locate the manifest, and also named in the not-found message.
        /// </summary>
        public const string ManifestFileName = "braneren-plugin.json";
        /// <summary>
        /// 512 * 1024 = 524288 bytes. Checked against the on-disk length before the text is read.
        /// </summary>
        public const long MaxManifestBytes = 512 * 1024;

        /// <summary>
        /// Lowercase alphanumeric runs joined by single '.', '_' or '-'. For example
        /// "my-plugin.core" passes, while "My_Plugin", "a..b" and "-a" fail.
        /// </summary>
        private static readonly Regex IdentifierPattern = new(
            @"^[a-z0-9]+(?:[._-][a-z0-9]+)*$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// MAJOR.MINOR.PATCH with no leading zeros, plus an optional prerelease and build tag.
        /// "1.2.3-beta.1+build.5" passes; "01.2.3" and "1.2" fail.
        /// </summary>
        private static readonly Regex SemVerPattern = new(
            @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Accepts either an environment-variable style name ("HOME_DIR") or "secret:" followed by
        /// a lowercase key ("secret:api.key"). "1ABC" fails because names cannot start with a
        /// digit.
        /// </summary>
        private static readonly Regex EnvironmentReferencePattern = new(
            @"^(?:[A-Za-z_][A-Za-z0-9_]*|secret:[a-z0-9][a-z0-9._-]*)$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Strict deserialization: property names must match exactly, and unknown properties raise
        /// a JsonException. ReadFile reports that exception as plugin.invalid_json.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            AllowTrailingCommas = false,
        };

        /// <summary>
        /// All three allow-lists use ordinal comparison, so casing must match exactly ("Linux" is
        /// rejected).
        /// </summary>
        private static readonly HashSet<string> SupportedPlatforms = new(StringComparer.Ordinal)
        {
            "windows",
            "linux",
            "macos",
            "android",
            "ios",
        };

        private static readonly HashSet<string> SupportedTransports = new(StringComparer.Ordinal)
        {
            "stdio",
            "streamableHttp",
            "sse",
            "ws",
        };

        private static readonly HashSet<string> SupportedSurfaces = new(StringComparer.Ordinal)
        {
            "panel",
            "view",
        };

        /// <summary>
        /// Rejects empty, malformed or missing roots before looking for the fixed manifest file
        /// name inside the resolved directory. Parsing, validation and the result's RootPath all
        /// come from ReadFile.
        /// </summary>
        public PluginManifestReadResult ReadDirectory(string pluginRoot)
        {
            if (string.IsNullOrWhiteSpace(pluginRoot))
                return PluginManifestReadResult.Invalid(null, [Error("plugin.root_empty", "Plugin root is empty")]);
            string fullRoot;
            // GetFullPath resolves relative roots against the current directory and throws on
            // illegal path syntax. That exception is turned into an error result.
            try { fullRoot = Path.GetFullPath(pluginRoot); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            { return PluginManifestReadResult.Invalid(null, [Error("plugin.root_invalid", "Plugin root is invalid: " + ex.Message)]); }
            if (!Directory.Exists(fullRoot))
                return PluginManifestReadResult.Invalid(fullRoot, [Error("plugin.root_missing", "Plugin root does not exist: " + fullRoot)]);
            return ReadFile(Path.Combine(fullRoot, ManifestFileName));
        }

        /// <summary>
        /// Returns as soon as one stage fails, so a result holds errors from a single stage only.
        /// The stages run in this order: path, existence, size, JSON syntax, duplicate keys,
        /// required root fields, deserialization, then semantic validation.
        /// </summary>
        public PluginManifestReadResult ReadFile(string manifestPath)
        {
            if (string.IsNullOrWhiteSpace(manifestPath))
                return PluginManifestReadResult.Invalid(null, [Error("plugin.manifest_empty", "Manifest path is empty")]);
            string fullPath;
            try { fullPath = Path.GetFullPath(manifestPath); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            { return PluginManifestReadResult.Invalid(null, [Error("plugin.manifest_invalid", "Manifest path is invalid: " + ex.Message)]); }
            // The manifest's parent directory becomes the plugin root. Every relative path check
            // later is resolved against it.
            var root = Path.GetDirectoryName(fullPath);
            if (root is null)
                return PluginManifestReadResult.Invalid(null, [Error("plugin.root_invalid", "Manifest has no parent directory")]);
            if (!File.Exists(fullPath))
                return PluginManifestReadResult.Invalid(root, [Error("plugin.manifest_missing", "Manifest not found: " + ManifestFileName)]);
            try
            {
                var info = new FileInfo(fullPath);
                // Checked before reading, so an oversized file is never loaded into memory.
                if (info.Length > MaxManifestBytes)
                    return PluginManifestReadResult.Invalid(root, [Error("plugin.manifest_too_large", $"Manifest exceeds {MaxManifestBytes} bytes")]);
                // Parsing into a JsonDocument first lets the raw structure be inspected before the
                // stricter typed deserialization. MaxDepth 64 limits nesting.
                using var document = JsonDocument.Parse(
                    File.ReadAllText(fullPath),
                    new JsonDocumentOptions
                    {
                        CommentHandling = JsonCommentHandling.Disallow,
                        AllowTrailingCommas = false,
                        MaxDepth = 64,
                    });
                var duplicateErrors = new List<PluginManifestError>();
                // Must run before deserialization: JsonDocument keeps repeated keys, whereas the
                // typed model could end up with only one of them.
                ValidateDuplicateProperties(document.RootElement, string.Empty, duplicateErrors);
                if (duplicateErrors.Count > 0)
                    return PluginManifestReadResult.Invalid(root, duplicateErrors);
                // Checks only that the keys exist. A key with a JSON null value still counts as
                // present here; NormalizeManifest turns it into an empty string, and ValidateText
                // then reports it as plugin.required_text.
                ValidateRequiredRootFields(document.RootElement, duplicateErrors);
                if (duplicateErrors.Count > 0)
                    return PluginManifestReadResult.Invalid(root, duplicateErrors);
                // GetRawText re-serializes the already-checked root so it can go through the
                // strict options above.
                var manifest = JsonSerializer.Deserialize<PluginManifest>(document.RootElement.GetRawText(), JsonOptions);
                if (manifest is null)
                    return PluginManifestReadResult.Invalid(root, [Error("plugin.manifest_null", "Manifest deserialized to null")]);
                // Normalization must come before ValidateManifest, because the validators
                // enumerate nested collections and read nested members without null checks.
                NormalizeManifest(manifest);
                var errors = new List<PluginManifestError>();
                ValidateManifest(root, manifest, errors);
                return errors.Count == 0 ? PluginManifestReadResult.Valid(root, manifest) : PluginManifestReadResult.Invalid(root, errors);
            }
            catch (JsonException ex) { return PluginManifestReadResult.Invalid(root, [Error("plugin.invalid_json", ex.Message)]); }
            catch (IOException ex) { return PluginManifestReadResult.Invalid(root, [Error("plugin.read_failed", ex.Message)]); }
            catch (UnauthorizedAccessException ex) { return PluginManifestReadResult.Invalid(root, [Error("plugin.read_denied", ex.Message)]); }
        }

        /// <summary>
        /// Walks the whole tree and builds a path for each property so errors point at the exact
        /// spot. For example, {"a":[{"b":1,"b":2}]} becomes "a" -&gt; "a[0]" -&gt; "a[0].b", and
        /// the second "b" is reported there. Each object gets its own name set, so the same key in
        /// sibling objects is allowed.
        /// </summary>
        private static void ValidateDuplicateProperties(JsonElement element, string field, List<PluginManifestError> errors)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                var property_names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    var child = string.IsNullOrEmpty(field) ? property.Name : field + "." + property.Name;
                    if (!property_names.Add(property.Name))
                        errors.Add(Error("plugin.duplicate_field", "Duplicate field '" + property.Name + "'", child));
                    // Recursion continues into duplicate properties as well, so nested duplicates
                    // under either copy are also found.
                    ValidateDuplicateProperties(property.Value, child, errors);
                }
                return;
            }
            // Scalars end the recursion; only arrays need item indexing.
            if (element.ValueKind != JsonValueKind.Array) return;
            var index = 0;
            foreach (var item in element.EnumerateArray())
            {
                ValidateDuplicateProperties(item, $"{field}[{index}]", errors);
                index++;
            }
        }

        /// <summary>
        /// The root must be an object before TryGetProperty can be called on it, so the non-object
        /// case returns early.
        /// </summary>
        private static void ValidateRequiredRootFields(JsonElement root, List<PluginManifestError> errors)
        {
            if (root.ValueKind != JsonValueKind.Object)
            { errors.Add(Error("plugin.root_not_object", "Manifest root must be a JSON object")); return; }
            foreach (var name in new[] { "apiVersion", "id", "version", "displayName", "contributes" })
                if (!root.TryGetProperty(name, out _))
                    errors.Add(Error("plugin.required_field_missing", "Required field '" + name + "' is missing", name));
        }

        /// <summary>
        /// Runs every check and collects all failures rather than stopping at the first one. The
        /// apiVersion string must match exactly and case-sensitively.
        /// </summary>
        private static void ValidateManifest(string root, PluginManifest manifest, List<PluginManifestError> errors)
        {
            if (!string.Equals(manifest.ApiVersion, "braneren.io/plugin/v1", StringComparison.Ordinal))
                errors.Add(Error("plugin.api_version", "Unsupported apiVersion '" + manifest.ApiVersion + "'", "apiVersion"));
            ValidateIdentifier(manifest.Id, "id", errors);
            ValidateSemVer(manifest.Version, "version", errors);
            ValidateText(manifest.DisplayName, "displayName", 128, errors, required: true);
            ValidateText(manifest.Description, "description", 4096, errors);
            ValidateText(manifest.Publisher, "publisher", 128, errors);
            ValidateText(manifest.License, "license", 128, errors);
            // minVersion is optional, but when present it must be full semver.
            if (!string.IsNullOrWhiteSpace(manifest.Host.MinVersion)) ValidateSemVer(manifest.Host.MinVersion, "host.minVersion", errors);
            ValidateDistinctValues(manifest.Host.Platforms, "host.platforms", errors, SupportedPlatforms);
            ValidateDependencies(manifest.Dependencies, errors);
            ValidateContributions(root, manifest.Contributes, errors);
            // MCP servers are validated separately from the other contributions, so their fields
            // report under "contributes.mcpServers".
            ValidateMcpServers(root, manifest.Contributes.McpServers, errors);
            ValidateActivation(manifest.Activation, errors);
            ValidateIntegrity(manifest.Integrity, errors);
        }

        /// <summary>
        /// Fills in defaults in place. Parents are created before their children are touched, for
        /// example Host before Host.MinVersion. Missing text becomes an empty string, except
        /// Algorithm, which defaults to "sha256".
        /// </summary>
        private static void NormalizeManifest(PluginManifest manifest)
        {
            manifest.ApiVersion ??= string.Empty;
            manifest.Id ??= string.Empty;
            manifest.Version ??= string.Empty;
            manifest.DisplayName ??= string.Empty;
            manifest.Description ??= string.Empty;
            manifest.Publisher ??= string.Empty;
            manifest.License ??= string.Empty;
            manifest.Host ??= new PluginHostCompatibility();
            manifest.Host.MinVersion ??= string.Empty;
            manifest.Host.Platforms ??= [];
            manifest.Dependencies ??= [];
            manifest.Contributes ??= new PluginContributions();
            manifest.Contributes.Skills ??= [];
            manifest.Contributes.Prompts ??= [];
            manifest.Contributes.Commands ??= [];
            manifest.Contributes.Themes ??= [];
            manifest.Contributes.McpServers ??= [];
            manifest.Contributes.Ui ??= new PluginUiContributions();
            manifest.Contributes.Ui.Panels ??= [];
            manifest.Contributes.Ui.Settings ??= [];
            manifest.Contributes.Ui.Actions ??= [];
            manifest.Activation ??= new PluginActivation();
            manifest.Activation.Events ??= [];
            manifest.Integrity ??= new PluginIntegrity();
            manifest.Integrity.Sha256 ??= string.Empty;
            manifest.Integrity.Signature ??= string.Empty;
            manifest.Integrity.KeyId ??= string.Empty;
            manifest.Integrity.Algorithm ??= "sha256";
            // Null server entries are left in place so ValidateMcpServers can report them as
            // plugin.null_mcp_server.
            foreach (var server in manifest.Contributes.McpServers)
            {
                if (server is null) continue;
                server.Args ??= [];
                server.EnvRefs ??= [];
                server.Scopes ??= [];
            }
        }

        private static void ValidateIntegrity(PluginIntegrity? integrity, List<PluginManifestError> errors)
        {
            if (integrity is null) return;
            // Whitespace around the value is trimmed before matching. It then needs exactly 64 hex
            // characters of either case, optionally prefixed with "sha256:".
            if (!string.IsNullOrWhiteSpace(integrity.Sha256) && !Regex.IsMatch(integrity.Sha256.Trim(), @"^(sha256:)?[0-9a-fA-F]{64}$"))
                errors.Add(Error("plugin.integrity_digest", "integrity.sha256 must be a SHA-256 hex digest", "integrity.sha256"));
            // A signature without a keyId is an error. A keyId without a signature is accepted.
            if (!string.IsNullOrWhiteSpace(integrity.Signature) && string.IsNullOrWhiteSpace(integrity.KeyId))
                errors.Add(Error("plugin.integrity_key", "integrity.keyId is required when a signature is present", "integrity.keyId"));
            // Case-insensitive, so "SHA256" and "HMAC-SHA256" are also accepted.
            if (!string.Equals(integrity.Algorithm, "sha256", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(integrity.Algorithm, "hmac-sha256", StringComparison.OrdinalIgnoreCase))
                errors.Add(Error("plugin.integrity_algorithm", "Unsupported integrity algorithm '" + integrity.Algorithm + "'", "integrity.algorithm"));
        }

        /// <summary>
        /// The id must be a valid identifier. The version is only checked as required text of at
        /// most 128 characters, not as semver.
        /// </summary>
        private static void ValidateDependencies(IEnumerable<PluginDependency> dependencies, List<PluginManifestError> errors)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var dependency in dependencies)
            {
                if (dependency is null) { errors.Add(Error("plugin.null_dependency", "Dependency entries cannot be null", "dependencies")); continue; }
                ValidateIdentifier(dependency.Id, "dependencies.id", errors);
                ValidateText(dependency.Version, "dependencies.version", 128, errors, required: true);
                // Ids that are empty or whitespace are left out of the duplicate check, because
                // ValidateIdentifier has already reported them.
                if (!string.IsNullOrWhiteSpace(dependency.Id) && !ids.Add(dependency.Id))
                    errors.Add(Error("plugin.duplicate_dependency", "Duplicate dependency '" + dependency.Id + "'", "dependencies"));
            }
        }

        private static void ValidateContributions(string root, PluginContributions contributions, List<PluginManifestError> errors)
        {
            // Each (field, path) pair from EnumeratePaths is checked with globs allowed, as are
            // the settings paths on the next line.
            foreach (var (field, path) in contributions.EnumeratePaths()) ValidateRelativePath(root, path, field, errors, allowGlob: true);
            foreach (var path in contributions.Ui.Settings) ValidateRelativePath(root, path, "contributes.ui.settings", errors, allowGlob: true);
            // Actions must be non-null and distinct, but no allow-list is applied.
            ValidateDistinctValues(contributions.Ui.Actions, "contributes.ui.actions", errors);
            var panel_ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var panel in contributions.Ui.Panels)
            {
                if (panel is null) { errors.Add(Error("plugin.null_panel", "Panel entries cannot be null", "contributes.ui.panels")); continue; }
                ValidateIdentifier(panel.Id, "contributes.ui.panels.id", errors);
                ValidateText(panel.Title, "contributes.ui.panels.title", 128, errors, required: true);
                // The surface must be "panel" or "view". A missing surface produces the same
                // error, with an empty name in the message.
                if (string.IsNullOrWhiteSpace(panel.Surface) || !SupportedSurfaces.Contains(panel.Surface))
                    errors.Add(Error("plugin.ui_surface", "Unsupported UI surface '" + panel.Surface + "'", "contributes.ui.panels.surface"));
                if (!string.IsNullOrWhiteSpace(panel.Id) && !panel_ids.Add(panel.Id))
                    errors.Add(Error("plugin.duplicate_panel", "Duplicate panel '" + panel.Id + "'", "contributes.ui.panels"));
            }
        }

        /// <summary>
        /// An unsupported transport skips every later check for that server, since command versus
        /// url depends on the transport. stdio servers need a command and no url; the remote
        /// transports need a url and no command.
        /// </summary>
        private static void ValidateMcpServers(string root, IEnumerable<PluginMcpServer> servers, List<PluginManifestError> errors)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var server in servers)
            {
                if (server is null) { errors.Add(Error("plugin.null_mcp_server", "MCP server entries cannot be null", "contributes.mcpServers")); continue; }
                ValidateIdentifier(server.Id, "contributes.mcpServers.id", errors);
                if (!string.IsNullOrWhiteSpace(server.Id) && !ids.Add(server.Id))
                    errors.Add(Error("plugin.duplicate_mcp_server", "Duplicate MCP server '" + server.Id + "'", "contributes.mcpServers"));
                if (string.IsNullOrWhiteSpace(server.Transport) || !SupportedTransports.Contains(server.Transport))
                {
                    errors.Add(Error("plugin.mcp_transport", "Unsupported MCP transport '" + server.Transport + "'", "contributes.mcpServers.transport"));
                    continue;
                }
                if (string.Equals(server.Transport, "stdio", StringComparison.Ordinal))
                {
                    // Command and url errors are independent, so a stdio server can report both a
                    // bad command and a stray url.
                    ValidateExecutable(root, server.Command, "contributes.mcpServers.command", errors);
                    if (!string.IsNullOrWhiteSpace(server.Url)) errors.Add(Error("plugin.mcp_command_url", "stdio MCP servers cannot declare url", "contributes.mcpServers.url"));
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(server.Command)) errors.Add(Error("plugin.mcp_url_command", "Remote MCP servers cannot declare command", "contributes.mcpServers.command"));
                    // TryCreate fails on a null or relative url. Only the http, https, ws and wss
                    // schemes are accepted, whichever remote transport was declared.
                    if (!Uri.TryCreate(server.Url, UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https" or "ws" or "wss"))
                        errors.Add(Error("plugin.mcp_url", "Remote MCP server url must be an absolute http(s) or ws(s) URL", "contributes.mcpServers.url"));
                }
                foreach (var env_ref in server.EnvRefs)
                {
                    if (env_ref is null) { errors.Add(Error("plugin.null_value", "Environment and secret references cannot be null", "contributes.mcpServers.envRefs")); continue; }
                    if (!EnvironmentReferencePattern.IsMatch(env_ref)) errors.Add(Error("plugin.env_ref", "Invalid environment or secret reference '" + env_ref + "'", "contributes.mcpServers.envRefs"));
                }
                // Scopes are checked against PluginPermissionScopes.All, and must also be distinct
                // and non-null.
                ValidateDistinctValues(server.Scopes, "contributes.mcpServers.scopes", errors, PluginPermissionScopes.All);
                foreach (var argument in server.Args)
                    if (argument is not null && argument.Contains('\0')) errors.Add(Error("plugin.mcp_argument", "MCP arguments cannot contain NUL", "contributes.mcpServers.args"));
            }
        }

        /// <summary>
        /// A null event gets two errors: plugin.null_value from the distinct check, and
        /// plugin.required_text from ValidateText.
        /// </summary>
        private static void ValidateActivation(PluginActivation activation, List<PluginManifestError> errors)
        {
            ValidateDistinctValues(activation.Events, "activation.events", errors);
            foreach (var value in activation.Events) ValidateText(value, "activation.events", 256, errors, required: true);
        }

        /// <summary>
        /// Bare names such as "node" only get the text check. Anything containing a slash or
        /// backslash, or starting with '.', is treated as a path inside the plugin root, with globs
        /// forbidden. A leading "./" or ".\" is removed first, so "./bin/server" is checked as
        /// "bin/server".
        /// </summary>
        private static void ValidateExecutable(string root, string? command, string field, List<PluginManifestError> errors)
        {
            ValidateText(command, field, 512, errors, required: true);
            if (string.IsNullOrWhiteSpace(command)) return;
            if (command.Contains('/') || command.Contains('\\') || command.StartsWith(".", StringComparison.Ordinal))
                ValidateRelativePath(root, command.StartsWith("./", StringComparison.Ordinal) || command.StartsWith(".\\", StringComparison.Ordinal) ? command[2..] : command, field, errors, allowGlob: false);
        }

        /// <summary>
        /// Checks run from cheapest to most costly. Empty paths, absolute paths and bad segments
        /// return early. A glob violation is recorded but the later checks still run.
        /// </summary>
        private static void ValidateRelativePath(string root, string? path, string field, List<PluginManifestError> errors, bool allowGlob = false)
        {
            if (string.IsNullOrWhiteSpace(path)) { errors.Add(Error("plugin.path_empty", field + " contains an empty path", field)); return; }
            var relative = path.Replace('\\', '/');
            // Backslashes are already converted, so "C:\x" is caught as "C:/x", and "\\share" as a
            // path starting with '/'.
            if (relative.Contains('\0') || relative.StartsWith('/') || Regex.IsMatch(relative, @"^[A-Za-z]:/", RegexOptions.CultureInvariant))
            {
                errors.Add(Error("plugin.path_absolute", "Path '" + path + "' must be relative to the plugin root", field));
                return;
            }
            if (!allowGlob && (relative.Contains('*') || relative.Contains('?'))) errors.Add(Error("plugin.path_glob", "Path '" + path + "' cannot contain a glob", field));
            // Splitting on '/' catches "..", "." and empty segments. So "a//b", "a/" and "../x"
            // are all rejected before any filesystem resolution.
            if (relative.Split('/').Any(segment => segment is "" or "." or "..")) { errors.Add(Error("plugin.path_traversal", "Path '" + path + "' contains an invalid segment", field)); return; }
            try
            {
                var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                var root_prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!combined.StartsWith(root_prefix, StringComparison.OrdinalIgnoreCase))
                    errors.Add(Error("plugin.path_escape", "Path '" + path + "' escapes the plugin root", field));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { errors.Add(Error("plugin.path_invalid", "Path '" + path + "' is invalid: " + ex.Message, field)); }
        }

        /// <summary>
        /// Identifiers are required, at most 128 characters, and must match IdentifierPattern. The
        /// pattern is skipped for blank values so they are only reported once.
        /// </summary>
        private static void ValidateIdentifier(string? value, string field, List<PluginManifestError> errors)
        {
            ValidateText(value, field, 128, errors, required: true);
            if (!string.IsNullOrWhiteSpace(value) && !IdentifierPattern.IsMatch(value)) errors.Add(Error("plugin.identifier", "'" + value + "' is not a valid plugin identifier", field));
        }

        /// <summary>
        /// Same two-step check as identifiers, with a 64-character cap and SemVerPattern.
        /// </summary>
        private static void ValidateSemVer(string? value, string field, List<PluginManifestError> errors)
        {
            ValidateText(value, field, 64, errors, required: true);
            if (!string.IsNullOrWhiteSpace(value) && !SemVerPattern.IsMatch(value)) errors.Add(Error("plugin.semver", "'" + value + "' is not a valid semantic version", field));
        }

        /// <summary>
        /// Whitespace-only text fails the required check but still gets the length and NUL checks.
        /// Null stops after the required check. Length counts UTF-16 characters.
        /// </summary>
        private static void ValidateText(string? value, string field, int maxLength, List<PluginManifestError> errors, bool required = false)
        {
            if (required && string.IsNullOrWhiteSpace(value)) errors.Add(Error("plugin.required_text", "'" + field + "' is required", field));
            if (value is null) return;
            if (value.Length > maxLength) errors.Add(Error("plugin.text_too_long", $"'{field}' exceeds {maxLength} characters", field));
            if (value.Contains('\0')) errors.Add(Error("plugin.text_nul", "'" + field + "' contains NUL", field));
        }

        /// <summary>
        /// Null entries are reported once and skipped. Every repeat after the first is reported.
        /// The allow-list check runs even on repeats, so an unsupported value listed twice gives
        /// one duplicate error and two unsupported errors.
        /// </summary>
        private static void ValidateDistinctValues(IEnumerable<string> values, string field, List<PluginManifestError> errors, IReadOnlySet<string>? allowed = null)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var value in values)
            {
                if (value is null) { errors.Add(Error("plugin.null_value", field + " cannot contain null values", field)); continue; }
                if (!seen.Add(value)) errors.Add(Error("plugin.duplicate_value", "Duplicate value '" + value + "'", field));
                if (allowed is not null && !allowed.Contains(value)) errors.Add(Error("plugin.unsupported_value", "Unsupported value '" + value + "'", field));
            }
        }

        /// <summary>
        /// Central factory that keeps the three-argument shape uniform. The field defaults to empty
        /// for errors about the file as a whole.
        /// </summary>
        private static PluginManifestError Error(string code, string message, string field = "") => new(code, message, field);
    }
}
