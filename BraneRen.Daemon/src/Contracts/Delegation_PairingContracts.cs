/*
 * Defines the wire format and pipe name that parent and child use to set up delegation pairing.
 * Each message is one frame: a 4-byte little-endian length, then that many bytes of UTF-8 JSON.
 * Both sides read and write with the same web-style serializer options, so property names match.
 * The pipe name is computed once per process from the user and Windows session, so only processes
 * of the same user in the same session get the same name.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraneRen.Daemon.Contracts;

/// <summary>Parent-to-child request for a local message delegation endpoint.</summary>
public sealed record LocalDelegationPairingRequest(string Scope, string Title, string ResumeToken);

/// <summary>Local endpoint provisioning result.</summary>
public sealed record LocalDelegationPairingResponse(string Status, string? Pairing = null, string? ResumeToken = null);

/// <summary>Windows-user, protocol, and Windows-session-scoped named-pipe discovery.</summary>
public static class LocalDelegationPairingProtocol
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Both read and write reject frames outside 1..8192 bytes, so neither side allocates or sends
    /// an oversized body.
    /// </summary>
    private const int MaxFrameBytes = 8192;
    public static string PipeName { get; } = GetPipeName();
    /// <summary>
    /// True only for exactly 64 lowercase hex characters; null, uppercase letters or any other
    /// length fail.
    /// </summary>
    public static bool IsKey(string? value) => value is { Length: 64 } && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[4];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        // A 300-byte body arrives as prefix bytes 2C 01 00 00; a zero or negative length fails the
        // check below before any body buffer is allocated.
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 1 or > MaxFrameBytes) throw new InvalidDataException("Invalid pairing frame length.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        // A body that is the JSON literal null deserializes to null and is rejected rather than
        // returned.
        return JsonSerializer.Deserialize<T>(body, Json) ?? throw new InvalidDataException("Missing pairing frame.");
    }
    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        if (body.Length is < 1 or > MaxFrameBytes) throw new InvalidDataException("Invalid pairing frame length.");
        var prefix = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(prefix, body.Length);
        await stream.WriteAsync(prefix, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
    private static string GetPipeName()
    {
        using var process = Process.GetCurrentProcess();
        // Non-Windows systems always use session 0 in the scope string.
        int session = OperatingSystem.IsWindows() ? process.SessionId : 0;
        string scope = $"{Environment.UserDomainName}\\{Environment.UserName}:{session}";
        return "BraneRen.Delegation.v1." + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(scope)));
    }
}
