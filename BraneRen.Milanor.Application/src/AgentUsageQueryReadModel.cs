namespace BraneRen.Milanor.Application;

/// <summary>
/// Agent 调用（tokens / 耗时）按 Agent 类型、provider 与模型聚合的分桶。
/// </summary>
/// <param name="AgentType">Agent 类型标识。</param>
/// <param name="Provider">LLM provider。</param>
/// <param name="Model">LLM 模型标识。</param>
public sealed record AgentUsageBucketRecord(
    string AgentType,
    string Provider,
    string Model,
    int RunCount,
    int? InputTokens,
    int? OutputTokens,
    long? AverageLatencyMs,
    DateTimeOffset LastOccurredAt);

/// <summary>
/// 按天聚合的 Agent 调用趋势。
/// </summary>
public sealed record AgentUsageDailyRecord(
    DateTime Date,
    int RunCount,
    int FailedRunCount,
    int? InputTokens,
    int? OutputTokens);

/// <summary>
/// 单次 Agent run 的审计明细。
/// </summary>
public sealed record AgentRunDetailRecord(
    Guid RunId,
    string ActorId,
    string AgentType,
    string? Status,
    string? Provider,
    string? Model,
    int? InputTokens,
    int? OutputTokens,
    long? LatencyMs,
    Guid? TaskId,
    DateTimeOffset OccurredAt);

/// <summary>
/// 按 actor 聚合的 Agent 调用统计。
/// </summary>
public sealed record AgentUsageActorRecord(
    string ActorId,
    int RunCount,
    int FailedRunCount,
    int? InputTokens,
    int? OutputTokens,
    long? AverageLatencyMs,
    DateTimeOffset LastOccurredAt);
