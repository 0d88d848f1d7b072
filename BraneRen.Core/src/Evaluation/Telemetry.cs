using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using BraneRen.Core.Agent;

namespace BraneRen.Core.Evaluation;

/// <summary>
/// Derives from IOException, so callers that catch IO failures also catch quota rejections. The
/// message names only the tenant; the byte figures are on the properties.
/// </summary>
public sealed class BraneRenEpisodeTraceQuotaExceededException : IOException
{
    public BraneRenEpisodeTraceQuotaExceededException(
        string tenantId,
        long quotaBytes,
        long currentBytes,
        long incomingBytes)
        : base($"Trace tenant '{tenantId}' exceeds its configured quota.")
    {
        TenantId = tenantId;
        QuotaBytes = quotaBytes;
        CurrentBytes = currentBytes;
        IncomingBytes = incomingBytes;
    }

    public string TenantId { get; }
    public long QuotaBytes { get; }
    public long CurrentBytes { get; }
    public long IncomingBytes { get; }
}

public sealed class SystemBraneRenTraceClock : IBraneRenTraceClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

public sealed class EnvironmentBraneRenTraceSecretProvider : IBraneRenTraceSecretProvider
{
    /// <summary>
    /// Tries the trimmed name as an environment variable first, after dropping a case-insensitive
    /// "secret:" prefix. It then tries BRANEREN_SECRET_ plus the name upper-cased, with every
    /// non-alphanumeric character turned into '_'. For example, "secret:db.password" tries
    /// "db.password", then BRANEREN_SECRET_DB_PASSWORD. Whitespace-only values count as unset.
    /// </summary>
    public string? Resolve(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return null;

        var trimmed = reference.Trim();
        if (trimmed.StartsWith("secret:", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed["secret:".Length..];
        if (string.IsNullOrWhiteSpace(trimmed))
            return null;

        var direct = Environment.GetEnvironmentVariable(trimmed);
        if (!string.IsNullOrWhiteSpace(direct))
            return direct;

        var normalised = new string(trimmed
            .Select(character => char.IsLetterOrDigit(character)
                ? char.ToUpperInvariant(character)
                : '_')
            .ToArray());
        return Environment.GetEnvironmentVariable($"BRANEREN_SECRET_{normalised}");
    }
}
