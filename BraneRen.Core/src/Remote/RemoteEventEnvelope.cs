/*
 * Immutable records for remote events, event batches and controller grant checks.
 */
namespace BraneRen.Core.Remote;

public sealed record RemoteEventEnvelope(
    string ControllerDeviceId,
    string SessionId,
    long EventSequence,
    string PayloadJson,
    long GrantRevision = 0);

public sealed record RemoteEventBatch(
    IReadOnlyList<RemoteEventEnvelope> Events,
    bool ReplayGap,
    long LatestSequence);

/// <summary>
/// Approved defaults to false unless it is set explicitly.
/// </summary>
public sealed record RemoteGrantCheck(
    string RequestId,
    string ControllerDeviceId,
    long Revision,
    bool Approved = false);
