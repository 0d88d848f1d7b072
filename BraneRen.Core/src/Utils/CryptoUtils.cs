/*
 * Wraps .NET cryptography for hashing, keyed signatures, constant-time comparison, random tokens
 * and passphrase-based AES. Hash and HMAC results come back as uppercase hex, while random keys
 * and cipher output come back as Base64. AesEncrypt and AesDecrypt work as a pair: decryption
 * expects the same key string and the exact layout that encryption writes, a 16-byte IV followed
 * by the ciphertext, all Base64-encoded.
 */
using System.Security.Cryptography;
using System.Text;

namespace BraneRen.Core.Utils;

public static class CryptoUtils
{
    public static string Sha256Hash(string input)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
        // Convert.ToHexString emits uppercase, so a SHA-256 digest becomes 64 uppercase hex
        // characters.
        return Convert.ToHexString(bytes);
    }

    public static string HmacSha256(string input, string key)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes);
    }

    public static bool SecureEquals(string? a, string? b)
    {
        // Two nulls compare equal, but a null and a non-null never do.
        if (a == null || b == null)
            return a == b;

        var bytesA = Encoding.UTF8.GetBytes(a);
        var bytesB = Encoding.UTF8.GetBytes(b);

        // FixedTimeEquals returns false when the lengths differ; for equal lengths its running
        // time doesn't depend on where the bytes differ.
        return CryptographicOperations.FixedTimeEquals(bytesA, bytesB);
    }

    public static string GenerateRandomKey(int length = 32)
    {
        var bytes = new byte[length];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        // With the default length, 32 random bytes encode to 44 Base64 characters.
        return Convert.ToBase64String(bytes);
    }

    public static string GenerateRandomString(int length = 32)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var bytes = new byte[length];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);

        var result = new char[length];
        for (int i = 0; i < length; i++)
        {
            result[i] = chars[bytes[i] % chars.Length];
        }

        return new string(result);
    }

    public static string AesEncrypt(string plainText, string key)
    {
        using var aes = Aes.Create();
        // Hashing the key string always yields 32 bytes, so a passphrase of any length becomes an
        // AES-256 key.
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // A fresh IV on each call makes the same text encrypt differently each time; the IV is
        // stored in front of the ciphertext so AesDecrypt can read it back.
        aes.GenerateIV();

        using var encryptor = aes.CreateEncryptor();
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        var result = new byte[aes.IV.Length + cipherBytes.Length];
        Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
        Buffer.BlockCopy(cipherBytes, 0, result, aes.IV.Length, cipherBytes.Length);

        return Convert.ToBase64String(result);
    }

    public static string AesDecrypt(string cipherText, string key)
    {
        var fullCipher = Convert.FromBase64String(cipherText);

        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));

        // 16 is the AES block size and the IV length that AesEncrypt writes at the start of the
        // buffer.
        var iv = new byte[16];
        var cipherBytes = new byte[fullCipher.Length - 16];
        Buffer.BlockCopy(fullCipher, 0, iv, 0, 16);
        Buffer.BlockCopy(fullCipher, 16, cipherBytes, 0, cipherBytes.Length);
        aes.IV = iv;

        using var decryptor = aes.CreateDecryptor();
        var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

        return Encoding.UTF8.GetString(plainBytes);
    }
}
