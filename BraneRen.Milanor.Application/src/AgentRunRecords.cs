/*
 * Defines immutable data for an agent run: its identity, status, input and result JSON,
 * timestamps, and optional lease, attempt, budget and expiry fields, along with start options and
 * an exception carrying the affected run's id.
 */
using System.Text.Json;

namespace BraneRen.Milanor.Application;

/// <summary>
/// Agent 运行记录 —— 描述 Agent 的执行生命周期。
/// </summary>
public sealed record AgentRunRecord(
    Guid Id,
    Guid? TaskId,
    string AgentType,
    string Status,
    string InputJson,
    string ResultJson,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    string Failure,
    string? LeaseOwner = null,
    DateTimeOffset? LeaseUntil = null,
    int Attempts = 0,
    int? TokenBudget = null,
    DateTimeOffset? ExpiresAt = null,
    DateTimeOffset? LastHeartbeatAt = null,
    string? ActorId = null,
    Guid? AttemptToken = null);

/// <summary>
/// Agent 运行启动选项。
/// </summary>
public sealed record AgentRunStartOptions(
    bool StartImmediately = true,
    int? TokenBudget = null,
    DateTimeOffset? ExpiresAt = null);

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that base type also catch this one,
/// while the run id stays separate from the message text.
/// </summary>
public sealed class BusinessAgentLeaseConflictException(Guid runId, string message) : InvalidOperationException(message)
{
    /// <summary>
    /// Returns the primary-constructor parameter runId as given.
    /// </summary>
    public Guid RunId => runId;
}
