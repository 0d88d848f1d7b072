/*
 * Immutable numbered snapshot of a task; the type key defaults to "generic" and both JSON fields
 * default to an empty JSON object.
 */
namespace BraneRen.Milanor.Domain;

public sealed record TaskVersion(
    int Number,
    string Title,
    string Description,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    string TaskTypeKey = "generic",
    string RequirementsJson = "{}",
    string DeliverySpecJson = "{}");
