using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BraneRen.Core.Interfaces;

/// <summary>
/// Schedule contract ADR-0007. The task record holds the schedule math; the run record is the
/// audit + idempotency unit (one per (taskId, occurrence)). State transitions are atomic and
/// first-transition-wins — the implementation is responsible for mutual exclusion (file locks for
/// the daemon store, in-process lock for tests).
/// </summary>
public sealed class ScheduledTaskRecord
{
    /// <summary>
    /// Key for every store lookup, compared ordinally.
    /// </summary>
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Prompt { get; set; } = "";
    public ScheduledTaskRepeat Repeat { get; set; }
    /// <summary>Local wall-clock ISO string for one-shot tasks (optional once completed).</summary>
    public string? OneShotAtLocal { get; set; }
    /// <summary>"HH:mm" for daily/weekly.</summary>
    public string? TimeOfDay { get; set; }
    /// <summary>0=Sunday … 6=Saturday for weekly.</summary>
    public int? DayOfWeek { get; set; }
    /// <summary>1..31 for monthly.</summary>
    public int? DayOfMonth { get; set; }
    /// <summary>Next due instant in Unix milliseconds; 0 means "no known future occurrence".</summary>
    public long NextRunAtUnixMs { get; set; }
    /// <summary>
    /// Null until a schedule update supplies a value. Passing null to an update leaves it as is.
    /// </summary>
    public long? LastRunAtUnixMs { get; set; }
    /// <summary>
    /// Disabled tasks are never returned by ListDueAsync and cannot be claimed through
    /// TryClaimCurrentAsync.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string ConversationId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public long CreatedAtUnixMs { get; set; }
    /// <summary>
    /// Part of the snapshot check in TryUpdateScheduleAsync and TryClaimCurrentAsync. Schedule
    /// updates restamp it, but UpsertAsync stores whatever value the caller supplies.
    /// </summary>
    public long UpdatedAtUnixMs { get; set; }
}

public sealed class ScheduledTaskRunRecord
{
    public string RunId { get; set; } = "";
    public string TaskId { get; set; } = "";
    /// <summary>Deterministic, explicit (CI-safe): "{taskId}::{occurrenceUnixMs}".</summary>
    public string IdempotencyKey { get; set; } = "";
    /// <summary>When this occurrence was due (grid-aligned).</summary>
    public long TriggerUnixMs { get; set; }
    public ScheduledExecutionSource Source { get; set; }
    /// <summary>
    /// Starts Pending when claimed. Once IsTerminal is true for it, TransitionAsync leaves the
    /// record unchanged.
    /// </summary>
    public ScheduledTaskRunStatus Status { get; set; }
    public long? StartedAtUnixMs { get; set; }
    /// <summary>
    /// Runs with this null or 0 are left out of ListLatestCompletedRunsAsync.
    /// </summary>
    public long? FinishedAtUnixMs { get; set; }
    public string ConversationId { get; set; } = "";
    public string? TurnId { get; set; }
    public string? AssistantMessageId { get; set; }
    public string? PendingMessageId { get; set; }
    public string? DeviceId { get; set; }
    /// <summary>
    /// Transitions only overwrite this with non-null values; recovery fills it only when it is
    /// still null.
    /// </summary>
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// IdempotencyKey alone decides whether a claim is new. TaskId and the other fields are not checked
/// against an existing run.
/// </summary>
public sealed record ScheduledTaskClaim(
    string TaskId,
    string IdempotencyKey,
    long TriggerUnixMs,
    ScheduledExecutionSource Source,
    string ConversationId,
    string? DeviceId = null);

/// <summary>
/// These statuses are final: no transition changes a run after it reaches one.
/// </summary>
public static class ScheduledTaskRunStates
{
    public static bool IsTerminal(ScheduledTaskRunStatus status) => status is
        ScheduledTaskRunStatus.Succeeded or ScheduledTaskRunStatus.Failed or
        ScheduledTaskRunStatus.Interrupted or ScheduledTaskRunStatus.Missed;
}

public interface IScheduledTaskStore
{
    /// <summary>
    /// Returns null when no task has this id.
    /// </summary>
    Task<ScheduledTaskRecord?> GetAsync(string taskId, CancellationToken cancellationToken = default);

    /// <summary>Null <paramref name="conversationId"/> lists every task (scheduler tick).</summary>
    Task<IReadOnlyList<ScheduledTaskRecord>> ListAsync(string? conversationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the whole record for its Id; no field is merged or restamped.
    /// </summary>
    Task UpsertAsync(ScheduledTaskRecord record, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns false when the task is absent. Its runs are kept and still appear in ListRunsAsync.
    /// </summary>
    Task<bool> DeleteAsync(string taskId, CancellationToken cancellationToken = default);

    /// <summary>Enabled tasks whose <see cref="ScheduledTaskRecord.NextRunAtUnixMs"/> is due.</summary>
    Task<IReadOnlyList<ScheduledTaskRecord>> ListDueAsync(long nowUnixMs, int limit, CancellationToken cancellationToken = default);

    /// <summary>Atomically advance the schedule cursor after a fire is claimed/missed.</summary>
    Task UpdateScheduleAsync(string taskId, long nextRunAtUnixMs, bool enabled, long? lastRunAtUnixMs, CancellationToken cancellationToken = default);

    /// <summary>
    /// Atomically advance the schedule cursor only when the full task record still matches the
    /// caller's snapshot. A non-matching record means another daemon/caller changed the task after
    /// the snapshot was taken; callers must skip their now-stale advance after a false return.
    /// This intentionally does not verify the claimed run still exists or remains nonterminal.
    /// </summary>
    Task<bool> TryUpdateScheduleAsync(
        ScheduledTaskRecord expected,
        long nextRunAtUnixMs,
        bool enabled,
        long? lastRunAtUnixMs,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Claim a (task, occurrence). If a run already exists for the idempotency key (winner or a
    /// terminal one) that record is returned with Created=false and nothing is overwritten.
    /// </summary>
    Task<ClaimResult> TryClaimAsync(ScheduledTaskClaim claim, CancellationToken cancellationToken = default);

    /// <summary>
    /// Atomically claim an occurrence only when the complete current task snapshot still matches.
    /// A true value means this exact schedule revision is still authoritative and the occurrence
    /// claim is durable; false means the task changed/was deleted and the caller must skip its
    /// now-stale advance even if the occurrence claim was created.
    /// </summary>
    Task<ClaimResult?> TryClaimCurrentAsync(
        ScheduledTaskRecord expected,
        ScheduledTaskClaim claim,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// First-transition-wins: returns false when the run is already terminal and no field of that
    /// terminal record is changed.
    /// </summary>
    Task<bool> TransitionAsync(ScheduledTaskTransition transition, CancellationToken cancellationToken = default);

    /// <summary>
    /// Newest trigger first, at most limit runs.
    /// </summary>
    Task<IReadOnlyList<ScheduledTaskRunRecord>> ListRunsAsync(string taskId, int limit, CancellationToken cancellationToken = default);

    /// <summary>Non-terminal runs (pending/running) for restart recovery and reminders.</summary>
    Task<IReadOnlyList<ScheduledTaskRunRecord>> ListUnfinishedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Latest terminal run per task, ordered by finish time descending. A snapshot cannot be torn
    /// across tasks across concurrent daemon writes.
    /// </summary>
    Task<IReadOnlyList<ScheduledTaskRunRecord>> ListLatestCompletedRunsAsync(CancellationToken cancellationToken = default);

    /// <summary>Marks every non-terminal run Interrupted; returns how many were recovered.</summary>
    Task<int> RecoverInterruptedAsync(long nowUnixMs, CancellationToken cancellationToken = default);
}
