/*
 * Immutable records carry task intake results and supplier search requests and matches. A search
 * request may nest criteria, which hold a list of conditions.
 */
using System.Text.Json;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Extracted values are kept as JsonElement, so each keeps its own JSON type; Template and
/// FollowUpQuestion may be null.
/// </summary>
public sealed record TaskIntakeResponse(
    Guid IntakeRunId,
    string Decision,
    TaskTemplateResponse? Template,
    IReadOnlyDictionary<string, JsonElement> ExtractedFields,
    IReadOnlyList<string> MissingFields,
    IReadOnlyList<InteractionStep> InteractionSteps,
    string? FollowUpQuestion,
    string DraftRequirementsJson,
    string DraftDeliverySpecJson,
    ConversationAnalysisResponse Analysis);

/// <summary>
/// Omitted arguments default to a page size of 20, no cursor and no criteria.
/// </summary>
public sealed record TaskSearchRequest(
    string Query,
    int PageSize = 20,
    string? Cursor = null,
    SupplierSearchCriteria? Criteria = null);

/// <summary>
/// Unset conditions default to "soft" hardness, "model" source and zero confidence.
/// </summary>
public sealed record SupplierSearchCondition(
    string Field,
    string Operator,
    string Value,
    string Hardness = "soft",
    string Source = "model",
    double Confidence = 0);

public sealed record SupplierSearchCriteria(
    string Query,
    string TaskTypeKey,
    string Modality,
    IReadOnlyDictionary<string, JsonElement> ExtractedFields,
    IReadOnlyList<SupplierSearchCondition> Conditions);

public sealed record TaskSearchMatch(
    TaskResponse Task,
    int Score,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> Gaps);
