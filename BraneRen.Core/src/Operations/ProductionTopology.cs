/*
 * Node health states, failover decisions and a registry contract for publishing node snapshots
 * with a heartbeat lifetime, listing them, contending for leadership and removing nodes.
 */
namespace BraneRen.Core.Operations;

public enum ProductionNodeState
{
    /// <summary>
    /// Default for an unset state.
    /// </summary>
    Unknown = 0,
    Healthy,
    Degraded,
    Unhealthy,
    Draining
}

public enum FailoverAction
{
    /// <summary>
    /// Default for an unset action.
    /// </summary>
    KeepLeader = 0,
    PromoteStandby,
    EnterReadOnly,
    BlockTraffic
}

public interface IProductionNodeRegistry
{
    Task UpsertAsync(
        ProductionNodeSnapshot snapshot,
        TimeSpan heartbeatTtl,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProductionNodeSnapshot>> ListAsync(CancellationToken cancellationToken = default);

    Task<bool> TryAcquireLeadershipAsync(
        string nodeId,
        long fencingToken,
        TimeSpan leaseTtl,
        CancellationToken cancellationToken = default);

    Task RemoveAsync(string nodeId, CancellationToken cancellationToken = default);
}
