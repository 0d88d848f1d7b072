/*
 * Immutable submission record that can hold its artifacts; callers may omit Artifacts,
 * AssignmentId and Quantity, which then default to null.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record DeliverySubmissionResponse(
    int Number,
    string Content,
    string SubmittedBy,
    DateTimeOffset SubmittedAt,
    IReadOnlyList<DeliveryArtifactResponse>? Artifacts = null,
    Guid? AssignmentId = null,
    decimal? Quantity = null);
