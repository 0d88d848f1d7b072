/*
 * Shared circuit state for tools. A caller enters under a key and owner, then reports success or
 * failure through the lease, or quarantines a key.
 */
namespace BraneRen.Core.Interfaces;

public interface IDistributedToolCircuitStateStore
{
    /// <summary>
    /// The caller supplies the time, the failure threshold and the break duration.
    /// RecordFailureAsync takes the threshold and duration again, because the store does not hold
    /// them.
    /// </summary>
    Task<DistributedToolCircuitAdmission> TryEnterAsync(
        string key,
        string ownerId,
        DateTimeOffset now,
        int failureThreshold,
        TimeSpan breakDuration,
        CancellationToken cancellationToken = default);

    Task RecordSuccessAsync(
        DistributedToolCircuitLease lease,
        CancellationToken cancellationToken = default);

    Task<DistributedToolCircuitAdmission> RecordFailureAsync(
        DistributedToolCircuitLease lease,
        int failureThreshold,
        TimeSpan breakDuration,
        string error,
        CancellationToken cancellationToken = default);

    Task<DistributedToolCircuitAdmission> QuarantineAsync(
        string key,
        string ownerId,
        string error,
        CancellationToken cancellationToken = default);
}
