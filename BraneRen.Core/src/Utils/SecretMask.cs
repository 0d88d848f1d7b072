/*
 * Replaces stored secrets with a fixed "****" placeholder for display and detects when that
 * placeholder comes back.
 */
namespace BraneRen.Core.Utils;

public static class SecretMask
{
    public const string Placeholder = "****";

    public static bool IsMasked(string? value)
    {
        return string.Equals(value, Placeholder, StringComparison.Ordinal);
    }

    public static string MaskIfSet(string? value)
    {
        return string.IsNullOrEmpty(value) ? string.Empty : Placeholder;
    }
}
