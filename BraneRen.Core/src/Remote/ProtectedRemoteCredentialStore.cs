/*
 * Keeps one encrypted device enrollment per kind, either "pc" or "controller", stored together
 * with the account key it belongs to. On Windows the serialized SavedIdentity is protected with
 * DPAPI for the current user. Elsewhere it is sealed with AES-GCM under a 32-byte key file created
 * once with owner-only permissions. One semaphore serializes load, save and delete. Every save
 * replaces the file by writing a temporary file and renaming it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace BraneRen.Core.Remote;

/// <summary>
/// DPAPI protects the root secret on Windows; other platforms use an exclusively created 0600 local key for AES-GCM.
/// Purpose tags keep PC and controller identities from being accepted by the wrong client or file.
/// </summary>
public sealed class ProtectedRemoteCredentialStore : IRemoteCredentialStore
{
    /// <summary>
    /// Used as DPAPI entropy on Windows and as AES-GCM associated data on other platforms, so a
    /// blob made under a different purpose fails to decrypt.
    /// </summary>
    private static readonly byte[] Purpose = "BraneRen.RemoteDevice.v1"u8.ToArray();
    private readonly string _directory;
    /// <summary>
    /// Holds one permit. LoadUnlockedAsync expects the caller to hold it already, which is why
    /// DeleteAsync calls that method directly. SemaphoreSlim is not reentrant, so calling LoadAsync
    /// from inside would wait forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProtectedRemoteCredentialStore(string directory) => _directory = directory;

    public async Task<RemoteDeviceEnrollment?> LoadAsync(string accountKey, string kind, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await LoadUnlockedAsync(accountKey, kind, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<RemoteDeviceEnrollment?> LoadUnlockedAsync(string accountKey, string kind, CancellationToken ct)
    {
        try
        {
            var path = IdentityPath(kind);
            if (!File.Exists(path)) return null;
            var cipher = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            byte[] plain;
            if (OperatingSystem.IsWindows())
            {
                plain = ProtectedData.Unprotect(cipher, Purpose, DataProtectionScope.CurrentUser);
            }
            else
            {
                // Passing false means loading never creates a key. With no key file, nothing can
                // have been saved, so the result is null.
                var key = await ReadUnixKeyAsync(false, ct).ConfigureAwait(false);
                // The blob layout is a 12-byte nonce, a 16-byte tag, then the ciphertext. For
                // example, a 100-byte file holds 72 bytes of plaintext, and anything under 28
                // bytes cannot hold the header.
                if (key is null || cipher.Length < 28) return null;
                using var aes = new AesGcm(key, 16);
                plain = new byte[cipher.Length - 28];
                // A wrong key, a wrong purpose or altered bytes make Decrypt throw a
                // CryptographicException, which the outer catch turns into null.
                aes.Decrypt(cipher.AsSpan(0, 12), cipher.AsSpan(28), cipher.AsSpan(12, 16), plain, Purpose);
            }
            try
            {
                var saved = JsonSerializer.Deserialize<SavedIdentity>(plain, RemoteProtocol.Json);
                // A file that decrypts but belongs to another account, or holds a different kind,
                // is treated as absent.
                return saved?.AccountKey == accountKey && saved.Enrollment.Kind == kind ? saved.Enrollment : null;
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (CryptographicException) { return null; }
        catch (JsonException) { return null; }
    }

    public async Task SaveAsync(string accountKey, RemoteDeviceEnrollment enrollment, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var path = IdentityPath(enrollment.Kind);
            var plain = JsonSerializer.SerializeToUtf8Bytes(new SavedIdentity(accountKey, enrollment), RemoteProtocol.Json);
            byte[] cipher;
            if (OperatingSystem.IsWindows())
            {
                cipher = ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser);
            }
            else
            {
                var key = await ReadUnixKeyAsync(true, ct).ConfigureAwait(false);
                // Lays out the same nonce, tag and ciphertext regions that LoadUnlockedAsync reads
                // back.
                cipher = new byte[plain.Length + 28];
                // Each save draws a fresh random nonce, because the same key file is reused for
                // every save.
                RandomNumberGenerator.Fill(cipher.AsSpan(0, 12));
                using (var aes = new AesGcm(key!, 16))
                {
                    aes.Encrypt(cipher.AsSpan(0, 12), plain, cipher.AsSpan(28), cipher.AsSpan(12, 16), Purpose);
                }
            }
            // The plaintext is wiped before the write; only the encrypted bytes reach disk.
            CryptographicOperations.ZeroMemory(plain);
            await WriteAtomicAsync(path, cipher, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(string accountKey, string kind, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Deletes only when the file decrypts and matches both accountKey and kind. A file for
            // another account stays in place.
            if (await LoadUnlockedAsync(accountKey, kind, ct).ConfigureAwait(false) is not null) File.Delete(IdentityPath(kind));
        }
        finally { _gate.Release(); }
    }

    private string IdentityPath(string kind)
    {
        // Only the two known kinds are accepted, so only two file names can ever be produced.
        if (kind is not (RemoteProtocol.Pc or RemoteProtocol.Controller)) throw new ArgumentOutOfRangeException(nameof(kind));
        return Path.Combine(_directory, "remote-" + kind + ".bin");
    }

    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private async Task<byte[]?> ReadUnixKeyAsync(bool create, CancellationToken ct)
    {
        var path = Path.Combine(_directory, "remote.key");
        if (File.Exists(path))
        {
            var key = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            // A key of the wrong length throws rather than returning null. LoadUnlockedAsync
            // catches this and returns null, while SaveAsync lets it propagate.
            if (key.Length != 32) throw new CryptographicException("Invalid remote credential key.");
            return key;
        }
        if (!create) return null;

        Directory.CreateDirectory(_directory);
        // The directory is limited to owner access before the key file is created inside it.
        RestrictDirectory(_directory);
        var generated = RandomNumberGenerator.GetBytes(32);
        try
        {
            // CreateNew with mode 0600 makes creation fail if the file already exists, rather than
            // overwriting a key that earlier saves depend on.
            await using var stream = new FileStream(path, new FileStreamOptions
            {
                Access = FileAccess.Write, Mode = FileMode.CreateNew, Share = FileShare.None,
                Options = FileOptions.Asynchronous, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            await stream.WriteAsync(generated, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
            return generated;
        }
        catch (IOException) when (File.Exists(path))
        {
            var key = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            if (key.Length != 32) throw new CryptographicException("Invalid remote credential key.");
            return key;
        }
    }

    private async Task WriteAtomicAsync(string path, byte[] content, CancellationToken ct)
    {
        Directory.CreateDirectory(_directory);
        RestrictDirectory(_directory);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                Share = FileShare.None, Options = FileOptions.Asynchronous };
            // On Unix the temporary file is created as 0600, so the renamed identity file keeps
            // owner-only access.
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            await using (var stream = new FileStream(temporary, options))
            {
                await stream.WriteAsync(content, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
            // The overwrite replaces the previous identity for this kind in a single rename.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static void RestrictDirectory(string path)
    {
        // A no-op on Windows, where the identity files rely on DPAPI rather than file permissions.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private sealed record SavedIdentity(string AccountKey, RemoteDeviceEnrollment Enrollment);
}
