/*
 * Persists the desktop client's sign-in state (API base URL, actor id, access token and expiry) as
 * indented web-style JSON in one per-user file whose path is fixed at construction. Load, Save and
 * Clear all act on that path and swallow I/O, permission and parse failures, so callers get an
 * empty default session or a silent no-op instead of an exception. On Windows the token is wrapped
 * with DPAPI for the current user and prefixed "dpapi:"; elsewhere Save writes it as null and Load
 * discards it, so only the other fields survive a restart.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraneRen.Milanor.Client.Avalonia.Services;

public sealed class DesktopSession
{
    /// <summary>
    /// Starts at the store's default, so a session built in code, or read from JSON that lacks this
    /// field, still has a base URL.
    /// </summary>
    public string ApiBaseUrl { get; set; } = DesktopSessionStore.DefaultApiBaseUrl;
    public string? ActorId { get; set; }
    public string? AccessToken { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}

public sealed class DesktopSessionStore
{
    public const string DefaultApiBaseUrl = "https://work.example";
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _filePath;

    public DesktopSessionStore(string? filePath = null)
    {
        // An explicit path wins, then MILANOR_DESKTOP_STATE_DIR, then the per-user application
        // data folder.
        _filePath = filePath ?? Path.Combine(
            Environment.GetEnvironmentVariable("MILANOR_DESKTOP_STATE_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraneRen.Milanor"),
            "desktop-session.json");
    }

    public string FilePath => _filePath;
    public string DataDirectory => Path.GetDirectoryName(Path.GetFullPath(_filePath))!;

    public DesktopSession Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return new DesktopSession();
            var session = JsonSerializer.Deserialize<DesktopSession>(File.ReadAllText(_filePath), SerializerOptions);
            if (session is null) return new DesktopSession();
            if (string.IsNullOrWhiteSpace(session.ApiBaseUrl)) session.ApiBaseUrl = DefaultApiBaseUrl;
            // A stored token is kept only on Windows and only if it starts with the six-character
            // "dpapi:" prefix, after which comes Base64 DPAPI ciphertext; any other token,
            // including plain text, becomes null.
            if (!string.IsNullOrWhiteSpace(session.AccessToken))
                session.AccessToken = OperatingSystem.IsWindows() && session.AccessToken.StartsWith("dpapi:", StringComparison.Ordinal)
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(session.AccessToken[6..]), null, DataProtectionScope.CurrentUser))
                    : null;
            return session;
        }
        catch (IOException) { return new DesktopSession(); }
        catch (JsonException) { return new DesktopSession(); }
        catch (UnauthorizedAccessException) { return new DesktopSession(); }
        catch (CryptographicException) { return new DesktopSession(); }
        catch (FormatException) { return new DesktopSession(); }
    }

    public void Save(DesktopSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        try
        {
            var directory = Path.GetDirectoryName(_filePath); if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            // Builds a separate copy rather than changing the caller's object, so the in-memory
            // session keeps its plain token while only the stored copy holds the protected form.
            var stored = new DesktopSession { ApiBaseUrl = session.ApiBaseUrl, ActorId = session.ActorId, ExpiresAt = session.ExpiresAt, AccessToken = !string.IsNullOrWhiteSpace(session.AccessToken) && OperatingSystem.IsWindows() ? "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(session.AccessToken), null, DataProtectionScope.CurrentUser)) : null };
            // Writes to a side file and then moves it over the target, so an interrupted write
            // does not replace the previous session file with partial JSON.
            File.WriteAllText(_filePath + ".tmp", JsonSerializer.Serialize(stored, SerializerOptions)); File.Move(_filePath + ".tmp", _filePath, overwrite: true);
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
    }

    public void Clear()
    {
        try { if (File.Exists(_filePath)) File.Delete(_filePath); }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
    }
}
