/*
 * Hashes a license key with SHA-256 into 64 lowercase hex characters (HexLength), returning null
 * for null, empty or blank keys.
 */
using System.Security.Cryptography;
using System.Text;
namespace BraneRen.Core.Utils;
public static class LicenseKeyFingerprint
{
    public const int HexLength = 64;
    public static string? Compute(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return null;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
