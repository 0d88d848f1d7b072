namespace BraneRen.Core.Governance;

/// <summary>
/// The authenticated identity for a run. Local mode uses an explicit local identity rather than
/// inheriting permissions from process ownership.
/// </summary>
public sealed record TenantIdentity(
    string TenantId,
    string SubjectId,
    IReadOnlySet<string> Scopes)
{
    /// <summary>Create a normalized local identity.</summary>
    public static TenantIdentity From(string? tenantId, string? subjectId, IEnumerable<string>? scopes = null) =>
        new(
            string.IsNullOrWhiteSpace(tenantId) ? "local" : tenantId.Trim(),
            string.IsNullOrWhiteSpace(subjectId) ? "local" : subjectId.Trim(),
            new HashSet<string>(scopes ?? [], StringComparer.OrdinalIgnoreCase));
}

/// <summary>
/// Resource limits are part of tenant policy; schedulers and tools must not choose their own.
/// </summary>
public sealed record TenantQuota(
    int MaxConcurrentRuns = 4,
    long MaxInputTokens = 5_000_000,
    long MaxOutputTokens = 2_000_000,
    long MaxWorkspaceBytes = 10L * 1024 * 1024 * 1024,
    int MaxPluginCount = 100);
