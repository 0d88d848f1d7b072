/*
 * Keeps one unconfirmed withdrawal request, with its key, on disk for each API base URL and actor,
 * so it can be found again after a restart. The pair is hashed with SHA-256; the hex hash names
 * the file and, on Windows, is also the DPAPI entropy, so a file cannot be decrypted under another
 * scope. Load returns null only when no file exists and, unlike the session store, lets read,
 * decryption and validation errors propagate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.Services;

internal sealed record PendingWithdrawal(WithdrawalRequest Request, string Key);

internal sealed class PendingWithdrawalStore(string dataDirectory, string apiBaseUrl, string actorId)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private readonly byte[] scope = SHA256.HashData(Encoding.UTF8.GetBytes(apiBaseUrl + "\n" + actorId));
    private string PathName => Path.Combine(dataDirectory, "withdrawals", Convert.ToHexStringLower(scope) + ".pending");

    public PendingWithdrawal? Load()
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(PathName); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        if (OperatingSystem.IsWindows()) bytes = ProtectedData.Unprotect(bytes, scope, DataProtectionScope.CurrentUser);
        var pending = JsonSerializer.Deserialize<PendingWithdrawal>(bytes, Json);
        if (pending?.Request is null
            || pending.Request.Amount <= 0
            || pending.Request.ExpectedPolicyRevision is not > 0
            || string.IsNullOrWhiteSpace(pending.Key))
            throw new InvalidDataException("本机待核对的提现申请无法读取。");
        return pending;
    }

    public void Save(PendingWithdrawal pending)
    {
        var path = PathName; var directory = Path.GetDirectoryName(path)!;
        var plain = JsonSerializer.SerializeToUtf8Bytes(pending, Json);
        // CreateNew on a uniquely named temp file means an existing file is never reused, and on
        // Unix the file is created with owner-only read and write permissions.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
            plain = ProtectedData.Protect(plain, scope, DataProtectionScope.CurrentUser);
        }
        else
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            options.UnixCreateMode = PrivateFile;
        }
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, options))
            { stream.Write(plain); stream.Flush(flushToDisk: true); }
            // Move without overwrite throws if a pending file already exists, so an earlier
            // withdrawal must be cleared before a new one is saved; the finally block then deletes
            // the temp file, which is already gone after a successful move.
            File.Move(temp, path);
        }
        finally { File.Delete(temp); }
    }

    public void Clear() => File.Delete(PathName);
}
