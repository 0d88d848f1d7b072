/*
 * Records a continuation context of tenant and authorization scope, and a trace query with a kind,
 * key, 1000-row default limit, token and filter.
 */
using System.Text.Json;

namespace BraneRen.Core.Evaluation;

public sealed record BraneRenEpisodeTraceContinuationContext(
    string? TenantId,
    string? AuthorizationScope);

public sealed record BraneRenEpisodeTraceQuery(
    BraneRenEpisodeTraceQueryKind Kind,
    string Key,
    int Limit = 1000,
    string? ContinuationToken = null,
    BraneRenEpisodeTraceFilter? Filter = null);
