namespace BraneRen.Core.Evaluation;

/// <summary>
/// A single structured filter clause.
/// </summary>
public sealed record BraneRenTraceFilterClause(
    string Field,
    BraneRenTraceFilterOperator Operator,
    string Value);
