/*
 * One page of task matches plus a next-page cursor; null continuation criteria are left out of the
 * JSON.
 */
using System.Text.Json.Serialization;

namespace BraneRen.Milanor.Contracts;

public sealed record TaskSearchResponse(
    IReadOnlyList<TaskSearchMatch> Items,
    string? NextCursor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SupplierSearchCriteria? ContinuationCriteria = null);
