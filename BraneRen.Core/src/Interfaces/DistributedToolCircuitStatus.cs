/*
 * Four circuit states, with Closed as zero and therefore the default.
 */
namespace BraneRen.Core.Interfaces;

public enum DistributedToolCircuitStatus
{
    Closed,
    Open,
    HalfOpen,
    Quarantined,
}
