/*
 * Immutable artifact record tied to a submission by SubmissionNumber; Uri and Content may be null.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record DeliveryArtifactResponse(
    Guid Id,
    int SubmissionNumber,
    string Kind,
    string Name,
    string? Uri,
    string? Content,
    string MetadataJson,
    string SubmittedBy,
    DateTimeOffset CreatedAt);
