namespace BraneRen.Core.Operations;

/// <summary>Heartbeat of one production node as seen by the HA registry.</summary>
public sealed record ProductionNodeSnapshot(
    string NodeId,
    string Role,
    ProductionNodeState State,
    long FencingToken,
    DateTimeOffset LastHeartbeatUtc);
