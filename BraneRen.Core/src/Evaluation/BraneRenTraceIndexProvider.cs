/*
 * Query kinds and filter operators for trace lookups.
 */
using System.Text.Json;

namespace BraneRen.Core.Evaluation;

/// <summary>
/// Numbering starts at 1, so default(BraneRenEpisodeTraceQueryKind) is 0 and matches no named kind.
/// </summary>
public enum BraneRenEpisodeTraceQueryKind
{
    Session = 1,
    Correlation = 2,
    Episode = 3,
    Run = 4,
    TraceId = 5,
}

public enum BraneRenTraceFilterOperator
{
    Equal,
    NotEqual,
    Contains,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
}
