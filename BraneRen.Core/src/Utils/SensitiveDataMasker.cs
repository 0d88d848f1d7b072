/*
 * Produces display-safe forms of emails, phone numbers, keys, IP addresses and free text, either
 * by keeping a few characters at each end or, in RemoveSensitiveInfo, by replacing pattern matches
 * with bracketed labels. Blank, too-short or unrecognized input becomes "***", except that
 * MaskText returns "" for blank input.
 */
using System.Text.RegularExpressions;

namespace BraneRen.Core.Utils;

public static class SensitiveDataMasker
{
    public static string MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return "***";

        var parts = email.Split('@');
        var username = parts[0];
        var domain = parts[1];

        if (username.Length <= 2)
            return $"{username}***@{domain}";

        return $"{username[..2]}***@{domain}";
    }

    public static string MaskPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone) || phone.Length < 7)
            return "***";

        // Keeps the first three and last four characters: "13812345678" becomes "138****5678".
        return $"{phone[..3]}****{phone[^4..]}";
    }

    public static string MaskLicenseKey(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey.Length < 10)
            return "***";

        var prefix = licenseKey[..4];
        var suffix = licenseKey[^4..];
        return $"{prefix}****{suffix}";
    }

    public static string MaskIpAddress(string? ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
            return "***";

        if (ip.Contains('.') && !ip.Contains(':'))
        {
            var ipParts = ip.Split('.');
            if (ipParts.Length == 4)
                return $"{ipParts[0]}.{ipParts[1]}.*.*";
        }

        if (ip.Contains(':'))
        {
            var ipParts = ip.Split(':');
            // Keeps the first two groups and the last one: "fe80:0:0:0:1" becomes "fe80:0:****:1".
            if (ipParts.Length >= 4)
                return $"{ipParts[0]}:{ipParts[1]}:****:{ipParts[^1]}";
        }

        return "***";
    }

    public static string MaskText(string? text, int keepStart = 10, int keepEnd = 10)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        // With the default values, text of 20 characters or fewer is hidden completely.
        if (text.Length <= keepStart + keepEnd)
            return "***";

        return $"{text[..keepStart]}***{text[^keepEnd..]}";
    }

    public static string MaskApiKey(string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey) || apiKey.Length < 8)
            return "***";

        var prefix = apiKey[..4];
        var suffix = apiKey[^4..];
        return $"{prefix}****{suffix}";
    }

    public static string? RemoveSensitiveInfo(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        // Order matters: an 18-character ID number also matches the 16–19 digit bank-card pattern,
        // so it is replaced first, and long digit runs are labeled before the 11-digit phone
        // pattern can match inside them.
        text = Regex.Replace(text, @"\d{17}[\dXx]", "[ID_CARD]");
        text = Regex.Replace(text, @"\d{16,19}", "[BANK_CARD]");
        text = Regex.Replace(text, @"1[3-9]\d{9}", "[PHONE]");
        text = Regex.Replace(text, @"[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}", "[EMAIL]");

        return text;
    }
}
