using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace BraneRen.Core.Configuration;

/// <summary>
/// Default <see cref="IAgentConfigProvider"/> backed by the client's JSON config file.
/// </summary>
public class ConfigService : IAgentConfigProvider
{
    private readonly string _configPath;
    private readonly Microsoft.Extensions.Logging.ILogger<ConfigService>? _logger;
    private ClientConfig? _config;
    private string? _unreadableLicenseKeyEnvelope;
    private readonly object _configLock = new();
    /// <summary>
    /// This entropy is bound into every envelope; changing these bytes makes all existing envelopes
    /// fail to decrypt.
    /// </summary>
    private static readonly byte[] LicenseKeyEntropy = Encoding.UTF8.GetBytes("BraneRen.Config.LicenseKey.v1");
    /// <summary>
    /// The naming policy does not override JsonPropertyName, so licenseKeyProtected keeps its exact
    /// spelling in the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public ConfigService(
        string configPath,
        Microsoft.Extensions.Logging.ILogger<ConfigService>? logger = null,
        ClientConfig? startupConfig = null)
    {
        _configPath = configPath;
        _logger = logger;
        _config = startupConfig;
        // A startup config that has only an envelope keeps it as unreadable, so the first save
        // without a new key writes it back rather than dropping it.
        if (startupConfig is not null && string.IsNullOrWhiteSpace(startupConfig.LicenseKey))
        {
            _unreadableLicenseKeyEnvelope = startupConfig.ProtectedLicenseKey;
        }
    }

    /// <summary>
    /// Absolute path to the JSON config file this service persists to.
    /// </summary>
    public string ConfigPath => _configPath;

    public ClientConfig LoadConfig()
    {
        // Fast path without the lock; the repeat check inside the lock covers a thread that waited
        // while another one finished loading.
        if (_config is not null) return _config;

        // The lock is reentrant on the same thread, so the nested SaveConfig below and the
        // LoadConfig calls made under the lock by UpdateConfig, ReadConfig and
        // ClearAccountCredentials do not deadlock.
        lock (_configLock)
        {
            if (_config is not null) return _config;

            if (!File.Exists(_configPath))
            {
                _config = new ClientConfig();
                // A missing file is written out at once with defaults, so the first load always
                // leaves a file on disk.
                SaveConfig(_config);
                return _config;
            }

            var json = File.ReadAllText(_configPath);
            // A document that is the JSON literal null yields a default config; malformed JSON
            // throws JsonException out of LoadConfig and leaves the cache empty, so the next call
            // reads the file again.
            _config = JsonSerializer.Deserialize<ClientConfig>(json, JsonOpts) ?? new ClientConfig();
            RestoreProtectedLicenseKey(_config);
        }

        return _config;
    }

    /// <summary>
    /// Persists <paramref name="config"/>, replacing the on-disk file and updating the cached
    /// instance read by <see cref="LoadConfig"/>. Keep the daemon in charge of config I/O
    /// rather than writing the file from another process.
    /// </summary>
    public void SaveConfig(ClientConfig config, bool discardUnreadableLicenseKey = false)
        => SaveConfig(config, publishToReaders: true, discardUnreadableLicenseKey);

    /// <summary>
    /// Persists <paramref name="config"/> without changing the in-process config read by
    /// running services from the previous transaction. Callers that explicitly exit and
    /// restart must use this so the new process starts from persisted state while the old
    /// shutdown snapshot cannot overwrite the committed change.
    /// </summary>
    public void SaveConfigForRestart(ClientConfig config, bool discardUnreadableLicenseKey = false)
        => SaveConfig(config, publishToReaders: false, discardUnreadableLicenseKey);

    private void SaveConfig(ClientConfig config, bool publishToReaders, bool discardUnreadableLicenseKey)
    {
        lock (_configLock)
        {
            // Both prior values are captured so the finally block can hand back the plaintext and
            // the catch block can undo the envelope change.
            var plaintextCredential = config.LicenseKey;
            var previousProtectedCredential = config.ProtectedLicenseKey;
            var hasCredential = !string.IsNullOrWhiteSpace(plaintextCredential);
            var protectedCredential = ProtectLicenseKey(plaintextCredential);
            // An envelope that could not be decrypted at load time is kept unless the
            // caller supplies a new credential or asks for it to be discarded.
            var preservedUnreadableCredential = !discardUnreadableLicenseKey && !hasCredential
                ? _unreadableLicenseKeyEnvelope
                : null;
            if (preservedUnreadableCredential is not null)
            {
                // Only reached when no credential was supplied, so protectedCredential is null
                // here anyway and nothing is lost by skipping it.
                config.ProtectedLicenseKey = preservedUnreadableCredential;
            }
            else
            {
                config.ProtectedLicenseKey = protectedCredential;
                if (protectedCredential is not null)
                {
                    // Blanking the plaintext before serialization keeps it out of the file; the
                    // finally block puts it back on the caller's object.
                    config.LicenseKey = string.Empty;
                }
                else if (hasCredential)
                {
                    // Reached when a non-blank key could not be protected, so it is serialized as
                    // plain text and only the owner-only file mode guards it.
                    _logger?.LogWarning(
                        "The license key is stored as plaintext in {ConfigPath}; this platform cannot protect it",
                        _configPath);
                }
            }

            try
            {
                var json = SerializeForDisk(config);
                var directory = Path.GetDirectoryName(_configPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var tempPath = _configPath + ".tmp";
                // Create owner-only before the configuration bytes exist. Replacing
                // a world-readable predecessor here would reopen the credential
                // exposure for the full write-and-rename window.
                File.WriteAllText(tempPath, string.Empty, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // RestrictConfigFilePermissions returns early for a path that does not exist,
                // which is why the empty write above has to come first; the mode then applies
                // before any configuration bytes are written.
                RestrictConfigFilePermissions(tempPath);
                // This write truncates the existing temp file instead of creating a new one, so on
                // Unix the owner-only mode set just before is kept.
                File.WriteAllText(tempPath, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // The temp file sits beside the target in the same directory, so the move is a
                // rename that replaces the target in one step; readers see either the old file or
                // the complete new one.
                File.Move(tempPath, _configPath, overwrite: true);
                RestrictConfigFilePermissions(_configPath);
            }
            catch
            {
                // This transaction's protected envelope is orphaned because the durable file
                // was not replaced. Restoring the caller's prior in-memory value prevents a
                // later unrelated save from embedding that failed credential.
                config.ProtectedLicenseKey = previousProtectedCredential;
                throw;
            }
            finally
            {
                // Public configuration round trips are plaintext objects even though the
                // file may now contain an opaque credential envelope.
                config.LicenseKey = plaintextCredential;
            }

            // SaveConfigForRestart skips this, so LoadConfig keeps returning the instance that was
            // published earlier.
            if (publishToReaders)
            {
                _config = config;
            }

            // This runs even when publishToReaders is false, so the held envelope always matches
            // what was just written: kept, or cleared after a new credential or a discard.
            _unreadableLicenseKeyEnvelope = preservedUnreadableCredential;
        }
    }

    /// <summary>
    /// Serializes <see cref="ClientConfig"/>, carrying over an existing McpHub document from the
    /// file as arbitrary JSON so that a save does not drop it.
    /// </summary>
    private string SerializeForDisk(ClientConfig config)
    {
        // McpHub may hold an open-ended JSON object that ClientConfig does not model,
        // so a save must not silently remove user-supplied configuration.
        if (File.Exists(_configPath))
        {
            // Only JsonException is swallowed here; an I/O failure while reading the old file
            // escapes to SaveConfig, which restores the previous envelope and rethrows.
            try
            {
                using var existingDocument = JsonDocument.Parse(File.ReadAllText(_configPath));
                if (existingDocument.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var existingProperty in existingDocument.RootElement.EnumerateObject())
                    {
                        // Matches McpHub in any casing; only the first matching property is
                        // carried over.
                        if (existingProperty.Name.Equals("McpHub", StringComparison.OrdinalIgnoreCase))
                        {
                            var merged = JsonSerializer.SerializeToNode(config, JsonOpts)!.AsObject();
                            // The stored subtree is re-parsed from its raw text and written under
                            // the casing it had in the file, replacing any value the serializer
                            // produced for that name.
                            merged[existingProperty.Name] = JsonNode.Parse(existingProperty.Value.GetRawText());
                            return merged.ToJsonString(JsonOpts);
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // LoadConfig remains the single owner of invalid-file recovery semantics.
            }
        }

#pragma warning disable IL2026, IL3050
        return JsonSerializer.Serialize(config, JsonOpts);
#pragma warning restore IL2026, IL3050
    }

    private void RestoreProtectedLicenseKey(ClientConfig config)
    {
        _unreadableLicenseKeyEnvelope = null;
        // A plaintext key already present wins and the envelope is not decrypted; with neither
        // present there is nothing to restore.
        if (!string.IsNullOrWhiteSpace(config.LicenseKey) ||
            string.IsNullOrWhiteSpace(config.ProtectedLicenseKey))
        {
            return;
        }

        string? unprotected;
        try
        {
            // A DPAPI failure such as an envelope from another user or machine, or a
            // FormatException from bad base64, lands in the catch below and is treated as
            // unreadable.
            unprotected = UnprotectLicenseKey(config.ProtectedLicenseKey);
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception,
                "Unable to decrypt the stored license key; re-authentication may be required");
            unprotected = null;
        }

        // Null also covers a value without the dpapi:v1: prefix and any non-Windows host.
        if (unprotected is null)
        {
            // Keep the envelope so that a later save without a new credential
            // does not discard it.
            _unreadableLicenseKeyEnvelope = config.ProtectedLicenseKey;
            config.LicenseKey = string.Empty;
            return;
        }

        config.LicenseKey = unprotected;
    }

    private static string? ProtectLicenseKey(string? licenseKey)
    {
        // Blank keys and non-Windows hosts get no envelope, and the caller then keeps the
        // plaintext.
        if (string.IsNullOrWhiteSpace(licenseKey) || !OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(licenseKey),
                LicenseKeyEntropy,
                DataProtectionScope.CurrentUser);
            // The envelope is the 9-character prefix followed by base64 of the DPAPI blob; every 3
            // blob bytes add 4 base64 characters.
            return "dpapi:v1:" + Convert.ToBase64String(protectedBytes);
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
    }

    private static string? UnprotectLicenseKey(string protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return null;
        }

        if (!protectedValue.StartsWith("dpapi:v1:", StringComparison.Ordinal))
        {
            return null;
        }

        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // Slicing from index 9, the prefix length, leaves only the base64 part.
        var unprotected = ProtectedData.Unprotect(
            Convert.FromBase64String(protectedValue["dpapi:v1:".Length..]),
            LicenseKeyEntropy,
            DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(unprotected);
    }

    private static void RestrictConfigFilePermissions(string path)
    {
        if (OperatingSystem.IsWindows() || !File.Exists(path))
        {
            return;
        }

        try
        {
            // Owner read and write only, i.e. mode 0600.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (PlatformNotSupportedException)
        {
            // Some targets expose no chmod support; keep startup resilient.
        }
        catch (IOException)
        {
            // Another process may hold the file momentarily; the save itself has succeeded.
        }
    }

    /// <summary>
    /// Read-modify-write under an instance lock. This is the "daemon-owned
    /// config transaction" boundary: callers express field mutations as an
    /// action against the current config instead of loading and saving in
    /// two steps, which would lose concurrent updates.
    /// </summary>
    public void UpdateConfig(Action<ClientConfig> updateAction)
    {
        lock (_configLock)
        {
            var config = LoadConfig();
            // The action edits the cached instance in place; if it throws, no save happens.
            updateAction(config);
            SaveConfig(config);
        }
    }

    /// <summary>
    /// Atomic read of current config state via the same instance lock
    /// that <see cref="UpdateConfig"/> uses. Readers that compare-and-act
    /// on a single property (for example the config poll loop noticing
    /// <see cref="ClientConfig.DaemonLifecycle"/> was switched back to
    /// Resident) must go through here: a write from another thread can
    /// replace <see cref="_config"/> between a volatile read and the act.
    /// </summary>
    public TResult ReadConfig<TResult>(Func<ClientConfig, TResult> read)
    {
        lock (_configLock)
        {
            return read(LoadConfig());
        }
    }

    /// <summary>
    /// Clears the account credentials (license key + email) and the
    /// remember-login flag atomically under the instance lock. Used right
    /// before the device is unbound from an expired license so the next
    /// login starts from an empty login form instead of re-surfacing the
    /// stale key.
    /// </summary>
    public void ClearAccountCredentials()
    {
        lock (_configLock)
        {
            var config = LoadConfig();
            var previousLicenseKey = config.LicenseKey;
            var previousAccountEmail = config.AccountEmail;
            var previousAutoLogin = config.AutoLogin;

            config.LicenseKey = "";
            config.AccountEmail = "";
            config.AutoLogin = false;
            try
            {
                // Discarding also removes an envelope that could not be decrypted, so no earlier
                // credential stays on disk.
                SaveConfig(config, discardUnreadableLicenseKey: true);
            }
            catch
            {
                // A protected-storage failure must not erase credentials from the
                // still-running process while leaving them resident on disk.
                config.LicenseKey = previousLicenseKey;
                config.AccountEmail = previousAccountEmail;
                config.AutoLogin = previousAutoLogin;
                throw;
            }
        }
    }

    /// <summary>
    /// Forces the next <see cref="LoadConfig"/> call to re-read the on-disk
    /// file. Call after an external process has rewritten the config, so
    /// later saves through this instance start from the latest persisted
    /// state instead of a stale cache.
    /// </summary>
    public void ReloadConfig()
    {
        lock (_configLock)
        {
            // Only the cache is cleared; the next LoadConfig re-reads the file and resets the
            // unreadable-envelope state.
            _config = null;
        }
    }

    // IAgentConfigProvider implementation
    string? IAgentConfigProvider.LicenseKey => LoadConfig().LicenseKey;
    /// <summary>
    /// Every provider read goes through LoadConfig, so values follow ReloadConfig and published
    /// saves; the server URL itself comes from the environment or the packaged default.
    /// </summary>
    string? IAgentConfigProvider.ServerUrl => LoadConfig().EffectiveServerUrl;
    string? IAgentConfigProvider.DeviceId => LoadConfig().DeviceId;
}
