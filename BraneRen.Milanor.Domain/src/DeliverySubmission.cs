/*
 * Immutable records for a numbered delivery submission and the artifacts attached to it; the
 * artifacts list, assignment id and quantity default to null when omitted.
 */
namespace BraneRen.Milanor.Domain;

public sealed record DeliverySubmission(
    int Number,
    string Content,
    string SubmittedBy,
    DateTimeOffset SubmittedAt,
    IReadOnlyList<DeliveryArtifact>? Artifacts = null,
    Guid? AssignmentId = null,
    decimal? Quantity = null);

/// <summary>
/// Refers to its submission only by the number held in SubmissionNumber; Uri and Content are both
/// nullable.
/// </summary>
public sealed record DeliveryArtifact(
    Guid Id,
    int SubmissionNumber,
    string Kind,
    string Name,
    string? Uri,
    string? Content,
    string MetadataJson,
    string SubmittedBy,
    DateTimeOffset CreatedAt);
