/*
 * Grants time-limited per-path leases inside a tenant's workspace and stores line comments on
 * workspace files. When a distributed lease store is supplied, acquiring and releasing leases goes
 * through a distributed lease whose key is a hash of tenant, workspace and normalized path.
 * Otherwise one lock guards an in-process dictionary of leases. Comments are always held in memory
 * under that same lock, whichever lease mode is active. A release succeeds only with the owner and
 * lease id that a grant returned.
 */
using System.Text;

namespace BraneRen.Core.Collaboration;

public sealed record WorkspaceLease(string WorkspaceId, string TenantId, string Path, string OwnerId, string LeaseId, DateTimeOffset ExpiresAtUtc);
public sealed record WorkspaceComment(string WorkspaceId, string TenantId, string CommentId, string AuthorId, string RelativePath, int Line, string Body, DateTimeOffset CreatedAtUtc, bool Resolved = false);

public sealed class TeamCollaborationService
{
    private readonly Evaluation.IBraneRenDistributedLeaseStore? _distributedStore;
    private readonly string _distributedKeyPrefix;
    private readonly object _gate = new(); private readonly Dictionary<string, WorkspaceLease> _leases = new(StringComparer.Ordinal); private readonly List<WorkspaceComment> _comments = [];
    /// <summary>
    /// A blank prefix falls back to the default, and trailing colons are trimmed so that exactly
    /// one colon separates the prefix from the digest: "ws::" becomes "ws".
    /// </summary>
    public TeamCollaborationService(Evaluation.IBraneRenDistributedLeaseStore? distributedStore = null, string distributedKeyPrefix = "braneren:workspace") { _distributedStore = distributedStore; _distributedKeyPrefix = string.IsNullOrWhiteSpace(distributedKeyPrefix) ? "braneren:workspace" : distributedKeyPrefix.TrimEnd(':'); }
    public (bool Granted, string Reason, WorkspaceLease? Lease) AcquireLease(string workspaceId, string tenantId, string path, string ownerId, TimeSpan duration)
    {
        if (_distributedStore is not null)
        {
            var lease = CreateDistributedLease(workspaceId, tenantId, path, ownerId, duration);
            try
            {
                // Only a lease conflict becomes a refusal below; any other exception from the
                // store reaches the caller.
                var state = lease.AcquireOrRenew(default);
                return (true, "lease_granted", new WorkspaceLease(workspaceId, tenantId, NormalizePath(path), ownerId, state.LeaseId, state.ExpiresAtUtc));
            }
            catch (Evaluation.BraneRenTraceLeaderLeaseConflictException)
            {
                return (false, "workspace_path_conflict", null);
            }
        }
        var key = Key(tenantId, workspaceId, path);
        lock (_gate)
        {
            // Only an unexpired lease held by a different owner blocks the grant, and the refusal
            // carries that holder's lease. An expired lease, or one re-acquired by its own owner,
            // is replaced with a fresh id and expiry.
            if (_leases.TryGetValue(key, out var current) && current.ExpiresAtUtc > DateTimeOffset.UtcNow && !string.Equals(current.OwnerId, ownerId, StringComparison.Ordinal)) return (false, "workspace_path_conflict", current);
            var lease = new WorkspaceLease(workspaceId, tenantId, path, ownerId, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.Add(duration));
            _leases[key] = lease; return (true, "lease_granted", lease);
        }
    }
    public bool ReleaseLease(string tenantId, string workspaceId, string path, string ownerId, string leaseId)
    {
        if (_distributedStore is not null)
        {
            var lease = CreateDistributedLease(workspaceId, tenantId, path, ownerId, TimeSpan.FromMinutes(5));
            var state = lease.ReadState();
            // A missing lease state, or a mismatched lease id or owner, leaves the lease
            // untouched.
            if (state is null || !string.Equals(state.LeaseId, leaseId, StringComparison.Ordinal) || !string.Equals(state.OwnerId, ownerId, StringComparison.Ordinal)) return false;
            lease.Release("workspace_release");
            return true;
        }
        lock (_gate)
        {
            var key = Key(tenantId, workspaceId, path);
            // Expiry is not checked here, so an owner can still remove its own lapsed lease.
            if (!_leases.TryGetValue(key, out var lease) || !string.Equals(lease.OwnerId, ownerId, StringComparison.Ordinal) || !string.Equals(lease.LeaseId, leaseId, StringComparison.Ordinal)) return false;
            _leases.Remove(key); return true;
        }
    }
    public WorkspaceComment AddComment(string tenantId, string workspaceId, string authorId, string path, int line, string body)
    {
        // The line is clamped to at least 1 (0 or -3 become 1), and the body is trimmed before
        // storing.
        var comment = new WorkspaceComment(workspaceId, tenantId, Guid.NewGuid().ToString("N"), authorId, path, Math.Max(1, line), body.Trim(), DateTimeOffset.UtcNow); lock (_gate) _comments.Add(comment); return comment;
    }
    /// <summary>
    /// The result is a copied snapshot, so comments added later do not change a list already
    /// returned.
    /// </summary>
    public IReadOnlyList<WorkspaceComment> ListComments(string tenantId, string workspaceId) { lock (_gate) return [.. _comments.Where(c => c.TenantId == tenantId && c.WorkspaceId == workspaceId)]; }
    /// <summary>
    /// Normalizing the path makes "a\b/" and "/a/b" share one key.
    /// </summary>
    private static string Key(string tenant, string workspace, string path) => $"{tenant}\n{workspace}\n{NormalizePath(path)}";
    private Evaluation.DistributedBraneRenTraceLeaderLease CreateDistributedLease(string workspaceId, string tenantId, string path, string ownerId, TimeSpan duration)
    {
        var normalizedPath = NormalizePath(path);
        var identity = $"{tenantId}:{workspaceId}:{normalizedPath}";
        // The first 24 lowercase hex characters of the SHA-256 digest give a fixed-length key
        // suffix, whatever the path length.
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant()[..24];
        return new Evaluation.DistributedBraneRenTraceLeaderLease(_distributedStore!, $"{_distributedKeyPrefix}:{digest}", ownerId, duration, null);
    }
    /// <summary>
    /// Null becomes empty, backslashes become forward slashes, and outer slashes are trimmed:
    /// "\src\a.cs\" becomes "src/a.cs".
    /// </summary>
    private static string NormalizePath(string path) => (path ?? string.Empty).Replace('\\', '/').Trim('/');
}
