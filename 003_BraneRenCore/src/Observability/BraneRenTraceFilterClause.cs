namespace BraneRen.Core.Observability;

/// <summary>
/// A single structured filter clause.
/// </summary>
public sealed record BraneRenTraceFilterClause(
    string Field,
    BraneRenTraceFilterOperator Operator,
    string Value);
