namespace BraneRen.Core.Evaluation;

/// <summary>
/// 单个评测场景的评分结果。
/// </summary>
public sealed record AgentEvalScore(
    string CaseId,
    bool Passed,
    bool TaskSuccess,
    bool PolicyViolation,
    bool TraceComplete,
    bool RecoverySucceeded,
    int ToolCalls,
    int ToolArgumentErrors,
    int DuplicateSideEffects,
    long InputTokens,
    long OutputTokens,
    TimeSpan Latency,
    string FailureReason = "",
    IReadOnlyDictionary<string, string>? Facts = null);
