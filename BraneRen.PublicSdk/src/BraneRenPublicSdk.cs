/*
 * Defines immutable records for SDK connection settings and for the tenant, compatibility,
 * workspace-lease and comment data the SDK reports. Only the options record has behaviour:
 * Validate checks its fields and throws ArgumentException on the first bad one. The other records
 * only carry data.
 */
namespace BraneRen.PublicSdk;

public sealed record BraneRenSdkOptions(Uri Endpoint, string TenantId, string AccessToken, string ProtocolVersion = "braneren.daemon/v1", TimeSpan? Timeout = null)
{
    /// <summary>
    /// Checks run in order (endpoint, tenant, token), so only the first failing field is reported.
    /// </summary>
    public void Validate()
    {
        // A relative URI such as "/api" fails this check.
        if (!Endpoint.IsAbsoluteUri)
        {
            throw new ArgumentException("SDK endpoint must be an absolute URI", nameof(Endpoint));
        }

        // Whitespace-only values such as "  " are rejected here and for the token below.
        if (string.IsNullOrWhiteSpace(TenantId))
        {
            throw new ArgumentException("Tenant id is required", nameof(TenantId));
        }

        if (string.IsNullOrWhiteSpace(AccessToken))
        {
            throw new ArgumentException("OIDC access token is required", nameof(AccessToken));
        }
    }
}

public sealed record SdkCompatibilitySnapshot(bool Compatible, string SelectedVersion, string Code, IReadOnlyList<string> SupportedMajorVersions);

public sealed record TenantGovernanceSnapshot(
    string TenantId,
    int MaxConcurrentRuns,
    int ActiveRuns,
    long InputTokens,
    long OutputTokens,
    string Code);

public sealed record WorkspaceLeaseSnapshot(
    bool Accepted,
    string Code,
    string LeaseId,
    string OwnerId,
    string Path,
    DateTimeOffset? ExpiresAtUtc);

public sealed record WorkspaceCommentSnapshot(
    string CommentId,
    string TenantId,
    string WorkspaceId,
    string AuthorId,
    string Path,
    int Line,
    string Body,
    DateTimeOffset CreatedAtUtc,
    bool Resolved);
