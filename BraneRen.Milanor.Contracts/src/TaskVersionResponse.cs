/*
 * Immutable record for a numbered task version; an omitted type key defaults to "generic" and
 * omitted JSON strings default to "{}".
 */
using System.Text.Json.Serialization;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// When serializing with System.Text.Json, ModelRequirementsJson is left out of the output whenever
/// it is null.
/// </summary>
public sealed record TaskVersionResponse(
    int Number,
    string Title,
    string Description,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    string TaskTypeKey = "generic",
    string RequirementsJson = "{}",
    string DeliverySpecJson = "{}",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ModelRequirementsJson = null);
