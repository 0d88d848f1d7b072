/*
 * Generates, checks, canonicalizes and checksums keys made of Prefix followed by eight
 * dash-separated groups of four Alphabet characters, 44 characters in all. Generate and Normalize
 * build the same layout, and both ValidateFormat and Normalize accept lowercase input.
 */
using System.Security.Cryptography;
using System.Text;

namespace BraneRen.Core.Utils;

public static class LicenseKeyGenerator
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string Prefix = "LCRA";
    private const int GroupSize = 4;
    private const int GroupCount = 8;
    private const string Separator = "-";

    public static string Generate()
    {
        var sb = new StringBuilder(Prefix);

        var randomBytes = new byte[GroupCount * GroupSize];
        RandomNumberGenerator.Fill(randomBytes);

        for (int i = 0; i < GroupCount; i++)
        {
            sb.Append(Separator);
            for (int j = 0; j < GroupSize; j++)
            {
                // Each of the 32 random bytes picks one character; for example, byte 200 gives 200
                // % 32 = 8, which is the letter J.
                int index = randomBytes[i * GroupSize + j] % Alphabet.Length;
                sb.Append(Alphabet[index]);
            }
        }

        return sb.ToString();
    }

    public static bool ValidateFormat(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return false;

        var parts = licenseKey.Split(Separator);
        // Exactly 9 parts are required: the prefix and eight groups.
        if (parts.Length != 1 + GroupCount)
            return false;

        if (!string.Equals(parts[0], Prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        for (int i = 1; i < parts.Length; i++)
        {
            var part = parts[i];
            if (part.Length != GroupSize)
                return false;

            foreach (var c in part)
            {
                // Each character is uppercased before lookup, so lowercase input passes if its
                // uppercase form is in Alphabet.
                if (!Alphabet.Contains(char.ToUpperInvariant(c)))
                    return false;
            }
        }

        return true;
    }

    public static string ComputeChecksum(string licenseKey)
    {
        // Separators are stripped and the text uppercased, so dashed, undashed, upper and lower
        // spellings all give the same checksum: the first 8 uppercase hex characters of the
        // SHA-256.
        var cleanKey = licenseKey.Replace(Separator, "").ToUpper();
        var hash = CryptoUtils.Sha256Hash(cleanKey);
        return hash[..8];
    }

    public static string Normalize(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return string.Empty;

        var cleanKey = licenseKey.Replace(Separator, "").ToUpper();
        // 4 + 8 × 4 = 36 characters once separators are gone; only length and prefix are checked
        // here, not alphabet membership.
        if (cleanKey.Length != Prefix.Length + GroupCount * GroupSize)
            return string.Empty;

        if (!cleanKey.StartsWith(Prefix, StringComparison.Ordinal))
            return string.Empty;

        var rawBody = cleanKey[Prefix.Length..];
        var sb = new StringBuilder(Prefix);
        for (int i = 0; i < GroupCount; i++)
        {
            sb.Append(Separator);
            // Slices the 32-character body into four-character groups, so an undashed lowercase
            // key comes back in Generate's dashed uppercase form.
            sb.Append(rawBody.Substring(i * GroupSize, GroupSize));
        }

        return sb.ToString();
    }
}
