/*
 * Immutable request records for task lifecycle actions; all but the nested DeliveryArtifactRequest
 * name the acting party by ActorId, and they carry data only, with no logic.
 */
using System.Text.Json.Serialization;

namespace BraneRen.Milanor.Contracts;

public sealed record ReleaseAssignmentRequest(
    string ActorId,
    string Reason);

public sealed record PickWinnerRequest(
    string ActorId);

public sealed record ReleaseRewardStageRequest(
    string ActorId);

/// <summary>
/// Optional members default to null; only ExpectedRevision is left out of serialized JSON when
/// null, unlike the unannotated field of the same name on AcceptTaskRequest.
/// </summary>
public sealed record SubmitDeliveryRequest(
    string ActorId,
    Guid AssignmentId,
    string Content,
    IReadOnlyList<DeliveryArtifactRequest>? Artifacts = null,
    decimal? Quantity = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? ExpectedRevision = null);

/// <summary>
/// Every member but Kind may be null.
/// </summary>
public sealed record DeliveryArtifactRequest(
    string Kind,
    string? Name = null,
    string? Uri = null,
    string? Content = null,
    string? MetadataJson = null);

public sealed record PrecheckTaskRequest(
    string ActorId,
    Guid AssignmentId,
    string? Notes);

public sealed record AcceptTaskRequest(
    string ActorId,
    Guid AssignmentId,
    int? SubmissionNumber = null,
    int? ExpectedRevision = null);

public sealed record OpenDisputeRequest(
    string ActorId,
    Guid AssignmentId,
    string Reason);
