/*
 * Immutable usage summary for agent runs, with counts by outcome and breakdowns by bucket, day and
 * actor.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record AgentUsageSummaryResponse(
    int RunCount,
    int SuccessfulRunCount,
    int FailedRunCount,
    int? InputTokens,
    int? OutputTokens,
    long? AverageLatencyMs,
    IReadOnlyList<AgentUsageBucketResponse> Buckets,
    IReadOnlyList<AgentUsageDailyResponse> Daily,
    IReadOnlyList<AgentUsageActorResponse> Actors);
