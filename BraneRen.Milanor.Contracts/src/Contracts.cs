/*
 * Immutable response records describing agent runs: one run's details, or run counts, failures,
 * tokens and latency grouped by actor, by day, or by agent type, provider and model.
 */
using System;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Tokens, latency and TaskId are nullable, so a run may lack them.
/// </summary>
public sealed record AgentRunDetailResponse(
    Guid RunId,
    string ActorId,
    string AgentType,
    string Status,
    string Provider,
    string Model,
    int? InputTokens,
    int? OutputTokens,
    long? LatencyMs,
    Guid? TaskId,
    DateTimeOffset OccurredAt);

public sealed record AgentUsageActorResponse(
    string ActorId,
    int RunCount,
    int FailedRunCount,
    int? InputTokens,
    int? OutputTokens,
    long? AverageLatencyMs,
    DateTimeOffset LastOccurredAt);

/// <summary>
/// Date is a DateTime, unlike the other records' DateTimeOffset timestamps.
/// </summary>
public sealed record AgentUsageDailyResponse(
    DateTime Date,
    int RunCount,
    int FailedRunCount,
    int? InputTokens,
    int? OutputTokens);

public sealed record AgentUsageBucketResponse(
    string AgentType,
    string Provider,
    string Model,
    int RunCount,
    int? InputTokens,
    int? OutputTokens,
    long? AverageLatencyMs,
    DateTimeOffset LastOccurredAt);
