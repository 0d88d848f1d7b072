/*
 * Immutable records for a distributed tool circuit breaker: a lease with owner, fencing token and
 * expiry, and an admission decision.
 */
namespace BraneRen.Core.Interfaces;

public sealed record DistributedToolCircuitLease(
    string Key,
    string OwnerId,
    long FencingToken,
    DateTimeOffset ExpiresAtUtc);

public sealed record DistributedToolCircuitAdmission(
    bool Allowed,
    DistributedToolCircuitStatus Status,
    int ConsecutiveFailures,
    DateTimeOffset? OpenUntilUtc,
    string? LastError,
    DistributedToolCircuitLease? Lease);
