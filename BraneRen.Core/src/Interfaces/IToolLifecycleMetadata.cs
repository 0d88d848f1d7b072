/*
 * Lifecycle metadata for a tool: version, owner, optional tenant and workspace, and nullable
 * expiry and revocation times.
 */
namespace BraneRen.Core.Interfaces;

public interface IToolLifecycleMetadata
{
    string Version { get; }

    string? TenantId { get; }

    string OwnerId { get; }

    string? WorkspaceId { get; }

    DateTimeOffset? ExpiresAtUtc { get; }

    DateTimeOffset? RevokedAtUtc { get; }
}
