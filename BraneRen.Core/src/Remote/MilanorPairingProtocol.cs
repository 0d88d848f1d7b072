/*
 * Carries pairing messages over a named pipe that is specific to each Windows user, and keeps a
 * pairing proof on disk. SendAsync connects to the pipe named by PipeName, writes one Request with
 * WriteAsync and reads one Reply with ReadAsync. Each frame is a four-byte little-endian length
 * followed by UTF-8 web-style JSON of at most 4096 bytes. LoadProof and SaveProof store the proof
 * encrypted with DPAPI for the current user, using Purpose as extra entropy.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace BraneRen.Core.Remote;

/// <summary>
/// A deliberately small, versioned named pipe protocol with length-prefixed JSON frames and a user-protected PC proof.
/// </summary>
public static class MilanorPairingProtocol
{
    public const int Version = 1;
    public const string DaemonHeader = "x-braneren-local-pairing";
    public const string Browse = "browse";
    public const string Delivery = "delivery";

    /// <summary>
    /// Passed to DPAPI as optional entropy, so a blob protected with any other entropy fails to
    /// unprotect, and LoadProof maps that failure to null.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("BraneRen.Milanor.Pairing.v1");
    /// <summary>
    /// Caps both reading and writing, so a peer's length header can never make ReadAsync allocate
    /// more than 4096 bytes.
    /// </summary>
    private const int MaxFrameBytes = 4096;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string LoadProof(string path)
    {
        try
        {
            // A missing file and an undecryptable file both come back as null, so callers handle a
            // single "no proof" case.
            if (!File.Exists(path)) return null;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Purpose, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            return null; // A copied/offline profile is ignored rather than becoming authentication evidence.
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void SaveProof(string path, string proof)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(proof), Purpose, DataProtectionScope.CurrentUser);
        // Writing to a unique temporary name and then moving it over the target means a reader
        // sees either the old file or the whole new one. The finally removes the temporary file if
        // the move never happened.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, encrypted);
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string PipeName
    {
        get
        {
            using var current = WindowsIdentity.GetCurrent();
            // The name ends in the SHA-256 hex of the user's SID, so each account gets a distinct
            // pipe. It throws when the identity has no user SID.
            return "BraneRen.Milanor.Pairing.v1." + Hash(current.User?.Value ?? throw new InvalidOperationException("Windows user identity unavailable."));
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static async Task<Reply> SendAsync(Request request, CancellationToken ct, string pipeName = null)
    {
        // CurrentUserOnly refuses a pipe owned by another user, and Identification lets the server
        // identify the client without impersonating it.
        await using var pipe = new NamedPipeClientStream(".", pipeName ?? PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly, TokenImpersonationLevel.Identification);
        // Waits at most 1000 ms for a listening server before ConnectAsync gives up with a
        // timeout.
        await pipe.ConnectAsync(1000, ct).ConfigureAwait(false);
        await WriteAsync(pipe, request, ct).ConfigureAwait(false);
        return await ReadAsync<Reply>(pipe, ct).ConfigureAwait(false);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // For example, header bytes 00 10 00 00 give 4096, which is accepted. A value of 4097,
        // zero or a negative number is rejected before any buffer is allocated.
        if (length is <= 0 or > MaxFrameBytes) throw new InvalidDataException("Invalid pairing frame.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        // A body of literal JSON null deserializes to null and is rejected here rather than handed
        // to the caller.
        return JsonSerializer.Deserialize<T>(body, JsonSerializerOptions.Web) ?? throw new InvalidDataException("Missing pairing frame.");
    }

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, JsonSerializerOptions.Web);
        // The size is checked before anything is written, so an oversized message leaves the
        // stream untouched.
        if (body.Length > MaxFrameBytes) throw new InvalidDataException("Pairing frame too large.");
        var header = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public record Request(int Version, string Action, string Proof, string Profile, string ExpectedBinding = null, string ClientSession = null);
    public record Reply(string State, string Endpoint = null, string Token = null, string Account = null,
        string Profile = null, DateTimeOffset? ExpiresAt = null, string Binding = null);
}
