/*
 * Immutable record holding run counts, optional token totals and average latency, plus bucket,
 * daily and actor breakdown lists.
 */
using System.Collections.Generic;

namespace BraneRen.Milanor.Application;

/// <summary>
/// Token and latency fields are nullable, so each can be absent rather than zero.
/// </summary>
public sealed record AgentUsageSummaryRecord
(
    int RunCount,
    int SuccessfulRunCount,
    int FailedRunCount,
    int? InputTokens,
    int? OutputTokens,
    long? AverageLatencyMs,
    IReadOnlyList<AgentUsageBucketRecord> Buckets,
    IReadOnlyList<AgentUsageDailyRecord> Daily,
    IReadOnlyList<AgentUsageActorRecord> Actors
);
