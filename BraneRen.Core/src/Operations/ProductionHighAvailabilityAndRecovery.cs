/*
 * Tracks production nodes and decides what to do when the primary fails. The registry keeps node
 * snapshots with heartbeat expiry and one leadership lease, all behind a single lock. The
 * coordinator takes a list of snapshots, a policy and a clock, such as the list ListAsync returns.
 * It returns a decision to block traffic, keep the primary, enter read-only mode or promote a
 * standby with a new fencing token. The policy records turn zero or negative time spans into fixed
 * defaults.
 */
namespace BraneRen.Core.Operations;

public sealed record HighAvailabilityPolicy(int MinimumHealthyNodes = 1, TimeSpan HeartbeatTimeout = default, bool RequirePrimary = true)
{
    /// <summary>
    /// The default TimeSpan is zero, so an omitted timeout becomes 30 seconds, and a negative one
    /// does too.
    /// </summary>
    public TimeSpan EffectiveHeartbeatTimeout => HeartbeatTimeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(30) : HeartbeatTimeout;
}

public sealed record FailoverDecision(FailoverAction Action, string? SelectedNodeId, string Code, string Message, int HealthyNodeCount, long FencingToken);

public sealed class InMemoryProductionNodeRegistry : IProductionNodeRegistry
{
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by node id with ordinal comparison; each entry carries the instant its heartbeat
    /// lapses.
    /// </summary>
    private readonly Dictionary<string, (ProductionNodeSnapshot Snapshot, DateTimeOffset ExpiresAt)> _nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the lease owner as node id, a colon and the fencing token, e.g. node-a:7, and
    /// _leaderExpiresAt holds when that lease lapses.
    /// </summary>
    private string? _leader;
    private DateTimeOffset _leaderExpiresAt;

    public Task UpsertAsync(ProductionNodeSnapshot snapshot, TimeSpan heartbeatTtl, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Overwrites any earlier entry for the same node, restarting its expiry from now.
        lock (_gate) _nodes[snapshot.NodeId] = (snapshot, DateTimeOffset.UtcNow + heartbeatTtl);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ProductionNodeSnapshot>> ListAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // Expired entries are pruned only here, and an entry whose expiry equals now counts as
            // expired. Keys are copied to an array first so the dictionary isn't changed while it
            // is being enumerated.
            foreach (var key in _nodes.Where(item => item.Value.ExpiresAt <= now).Select(item => item.Key).ToArray()) _nodes.Remove(key);
            return Task.FromResult<IReadOnlyList<ProductionNodeSnapshot>>(_nodes.Values.Select(item => item.Snapshot).ToArray());
        }
    }

    public Task<bool> TryAcquireLeadershipAsync(string nodeId, long fencingToken, TimeSpan leaseTtl, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // Refuses only while another node holds an unexpired lease. The same node renews by
            // matching its id plus a colon at the start of the stored owner, and any node can take
            // an expired lease.
            if (_leader is not null && _leaderExpiresAt > now && !_leader.StartsWith(nodeId + ":", StringComparison.Ordinal)) return Task.FromResult(false);
            _leader = nodeId + ":" + fencingToken;
            _leaderExpiresAt = now + leaseTtl;
            return Task.FromResult(true);
        }
    }

    public Task RemoveAsync(string nodeId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Leaves any leadership lease held by this node in place.
        lock (_gate) _nodes.Remove(nodeId);
        return Task.CompletedTask;
    }
}

public static class HighAvailabilityCoordinator
{
    public static FailoverDecision Evaluate(IEnumerable<ProductionNodeSnapshot> source, HighAvailabilityPolicy policy, DateTimeOffset nowUtc)
    {
        // A null source is treated as no nodes, which then fails quorum.
        var nodes = (source ?? Array.Empty<ProductionNodeSnapshot>()).ToArray();
        var healthy = nodes.Where(node => IsLive(node, policy, nowUtc)).ToArray();
        // Quorum needs at least one live node even when MinimumHealthyNodes is zero or negative;
        // e.g. with a minimum of 2 and one live node, traffic is blocked.
        if (healthy.Length < Math.Max(1, policy.MinimumHealthyNodes)) return new FailoverDecision(FailoverAction.BlockTraffic, null, "ha_quorum_unavailable", "Healthy node quorum is unavailable", healthy.Length, 0);
        // Among live primaries the highest fencing token wins, and ties go to the ordinally
        // smallest node id.
        var primary = healthy.Where(node => string.Equals(node.Role, "primary", StringComparison.OrdinalIgnoreCase)).OrderByDescending(node => node.FencingToken).ThenBy(node => node.NodeId, StringComparer.Ordinal).FirstOrDefault();
        // Without RequirePrimary, a Degraded primary is still kept as leader.
        if (primary is not null && !policy.RequirePrimary) return new FailoverDecision(FailoverAction.KeepLeader, primary.NodeId, "ha_primary_healthy", "A healthy primary is serving", healthy.Length, primary.FencingToken);
        // With RequirePrimary, only a primary in the Healthy state is kept, so a Degraded one
        // falls through to standby promotion.
        if (primary is not null && primary.State.ToString() == "Healthy") return new FailoverDecision(FailoverAction.KeepLeader, primary.NodeId, "ha_primary_healthy", "A healthy primary is serving", healthy.Length, primary.FencingToken);
        var standby = healthy.Where(node => string.Equals(node.Role, "standby", StringComparison.OrdinalIgnoreCase)).OrderByDescending(node => node.FencingToken).ThenBy(node => node.NodeId, StringComparer.Ordinal).FirstOrDefault();
        if (standby is null) return new FailoverDecision(FailoverAction.EnterReadOnly, null, "ha_no_standby", "No eligible standby is available for promotion", healthy.Length, 0);
        // The token is bumped past the highest token of any known node, e.g. 7 becomes 8, so
        // the promoted node outranks the old primary.
        return new FailoverDecision(FailoverAction.PromoteStandby, standby.NodeId, "ha_failover_required", "Standby promotion is required", healthy.Length, nodes.Max(node => node.FencingToken) + 1);
    }

    /// <summary>
    /// A node is live if it is Healthy or Degraded and its heartbeat is no older than the effective
    /// timeout. With the default timeout, a heartbeat exactly 30 seconds old still counts.
    /// </summary>
    private static bool IsLive(ProductionNodeSnapshot node, HighAvailabilityPolicy policy, DateTimeOffset nowUtc) => node.State is ProductionNodeState.Healthy or ProductionNodeState.Degraded && nowUtc - node.LastHeartbeatUtc <= policy.EffectiveHeartbeatTimeout;
}

public sealed record DisasterRecoveryPolicy(TimeSpan MaximumBackupAge, TimeSpan TargetRpo, TimeSpan TargetRto, int MinimumRetainedBackups = 3)
{
    /// <summary>
    /// An unset or negative maximum age becomes 24 hours.
    /// </summary>
    public TimeSpan EffectiveMaximumBackupAge => MaximumBackupAge <= TimeSpan.Zero ? TimeSpan.FromHours(24) : MaximumBackupAge;
}
