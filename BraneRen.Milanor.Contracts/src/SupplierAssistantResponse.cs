/*
 * Assistant reply carrying the decision, reply text, interaction steps, JSON criteria, task
 * matches, a next-page cursor, two optional task records and a checklist.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// ContinuationCriteria is the only member with a JsonIgnore attribute, so it is left out of the
/// JSON when null.
/// </summary>
public sealed record SupplierAssistantResponse(
    string SessionId,
    string Decision,
    string Reply,
    IReadOnlyList<InteractionStep> InteractionSteps,
    IReadOnlyDictionary<string, JsonElement> Criteria,
    IReadOnlyList<TaskSearchMatch> Matches,
    string? NextCursor,
    TaskResponse? SelectedTask,
    TaskResponse? Task,
    IReadOnlyList<SupplierChecklistItem> Checklist,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SupplierSearchCriteria? ContinuationCriteria = null);
