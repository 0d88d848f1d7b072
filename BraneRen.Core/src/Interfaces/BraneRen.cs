/*
 * Value types for scheduled task runs: a claimed run flagged as new or not, and a status change
 * with optional times, message ids and error details.
 */
namespace BraneRen.Core.Interfaces;

public readonly record struct ClaimResult(ScheduledTaskRunRecord Run, bool IsNew);

public sealed record ScheduledTaskTransition(
    string RunId,
    ScheduledTaskRunStatus Status,
    long? StartedAtUnixMs = null,
    long? FinishedAtUnixMs = null,
    string? TurnId = null,
    string? AssistantMessageId = null,
    string? PendingMessageId = null,
    string? ErrorCode = null,
    string? ErrorMessage = null);
