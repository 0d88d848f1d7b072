/*
 * Immutable request records for dispute, rework, close, cancel and review actions on a task, each
 * naming the acting user by ActorId.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record ResolveDisputeRequest(string ActorId, string Resolution, bool AcceptDelivery, Guid? DisputeId = null);
public sealed record RespondToDisputeRequest(string ActorId, string Statement, Guid? DisputeId = null);
public sealed record RequestReworkRequest(string ActorId, Guid AssignmentId, int SubmissionNumber, string Reason, int ExpectedRevision, DateTimeOffset? DueAt = null);
public sealed record CloseTaskRequest(string ActorId);
/// <summary>
/// When ExpectedRevision is null, System.Text.Json leaves it out of serialized output, while rework
/// requests must always carry an expected revision.
/// </summary>
public sealed record CancelTaskRequest(
    string ActorId,
    string Reason = "需求方取消任务",
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] int? ExpectedRevision = null);
public sealed record ReviewDecisionRequest(string ActorId, string? Reason = null);
