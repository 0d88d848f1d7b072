/*
 * Declares immutable positional records for task and assignment actions, each beginning with the
 * acting party's identifier and then that action's own fields.
 */
using System.Text.Json.Serialization;

namespace BraneRen.Milanor.Contracts;

public sealed record ConfirmVersionRequest(string ActorId, string Title, string Description);

/// <summary>
/// When ExpectedRevision is null, System.Text.Json leaves the property out of the written JSON
/// instead of writing a null value.
/// </summary>
public sealed record UpdateTaskRequest(string ActorId, string Title, string Description, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ExpectedRevision = null);

public sealed record AssignSupplierRequest(string ActorId, string SupplierId);

public sealed record ClaimTaskRequest(string ActorId);

/// <summary>
/// Callers may pass only ActorId and AssignmentId, since Note and ExpectedRevision default to null.
/// </summary>
public sealed record ConfirmEngagementRequest(string ActorId, Guid AssignmentId, string? Note = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ExpectedRevision = null);

public sealed record SettleRewardRequest(string ActorId, Guid AssignmentId);

public sealed record RequestAssignmentRequest(string ActorId, string? Note = null, decimal? Quantity = null);

public sealed record ApproveAssignmentRequest(string ActorId);

public sealed record RejectAssignmentRequest(string ActorId, string Reason);
