/*
 * Keeps scheduled tasks and their run records in three in-process dictionaries guarded by one
 * lock, so each operation on a single instance is atomic. Records are copied on the way in and
 * out, so callers never hold the stored objects, and in-place edits happen only under the lock. A
 * claim creates a Pending run keyed by idempotency key, and later transitions move it until it
 * reaches a terminal status. The conditional methods compare a caller's task snapshot field by
 * field before acting. Deleting a task leaves its runs in place, and the completed-runs listing
 * filters those runs out by checking the task table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BraneRen.Core.Interfaces;

/// <summary>
/// Thread-safe <see cref="IScheduledTaskStore"/> used by non-file-backed contexts and tests; mirrors
/// the file store's claim/transition contract (including idempotent re-claim by idempotency key
/// and first-transition-wins).
/// </summary>
public sealed class InMemoryScheduledTaskStore : IScheduledTaskStore
{
    /// <summary>
    /// Single monitor for all three dictionaries; every method that touches state takes it, which
    /// is what makes the compare-then-write methods atomic.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Task records by Id with ordinal comparison; values are private copies made by Clone.
    /// </summary>
    private readonly Dictionary<string, ScheduledTaskRecord> _tasks = new(StringComparer.Ordinal);
    /// <summary>
    /// Run records by RunId, a fresh GUID in "N" format for each created claim.
    /// </summary>
    private readonly Dictionary<string, ScheduledTaskRunRecord> _runs = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each idempotency key to the RunId that first claimed it; TryClaimAsync checks it first,
    /// so a repeated key yields the existing run instead of a second one.
    /// </summary>
    private readonly Dictionary<string, string> _runIdByIdempotencyKey = new(StringComparer.Ordinal);

    public Task<ScheduledTaskRecord?> GetAsync(string taskId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // A copy is returned, so the caller's edits do not reach the stored record until
            // UpsertAsync.
            return Task.FromResult(_tasks.TryGetValue(taskId, out var record) ? Clone(record) : null);
        }
    }

    public Task<IReadOnlyList<ScheduledTaskRecord>> ListAsync(string? conversationId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            var query = _tasks.Values.AsEnumerable();
            // Null and empty both mean no filter, so every task is returned.
            if (!string.IsNullOrEmpty(conversationId))
            {
                query = query.Where(t => string.Equals(t.ConversationId, conversationId, StringComparison.Ordinal));
            }

            // Ordered by next due time ascending and materialised with ToArray inside the lock, so
            // the dictionary is never enumerated after the lock is released.
            return Task.FromResult<IReadOnlyList<ScheduledTaskRecord>>(query.OrderBy(t => t.NextRunAtUnixMs).Select(Clone).ToArray());
        }
    }

    public Task UpsertAsync(ScheduledTaskRecord record, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Replaces the whole entry with a copy, so later changes to the caller's object have
            // no effect on the store.
            _tasks[record.Id] = Clone(record);
        }

        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string taskId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Only the task is removed; its runs and idempotency entries remain, so a later claim
            // with the same key still returns the old run.
            return Task.FromResult(_tasks.Remove(taskId));
        }
    }

    public Task<IReadOnlyList<ScheduledTaskRecord>> ListDueAsync(long nowUnixMs, int limit, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Disabled tasks are skipped even when overdue. The limit is clamped to at least 1: a
            // limit of 0 or -5 still returns the single earliest-due task, and a limit of 3 with
            // five due tasks returns the three with the smallest NextRunAtUnixMs.
            var due = _tasks.Values
                .Where(t => t.Enabled && t.NextRunAtUnixMs <= nowUnixMs)
                .OrderBy(t => t.NextRunAtUnixMs)
                .Take(Math.Max(1, limit))
                .Select(Clone)
                .ToArray();
            return Task.FromResult<IReadOnlyList<ScheduledTaskRecord>>(due);
        }
    }

    public Task UpdateScheduleAsync(string taskId, long nextRunAtUnixMs, bool enabled, long? lastRunAtUnixMs, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // An unknown task id is a silent no-op rather than an error.
            if (!_tasks.TryGetValue(taskId, out var record))
            {
                return Task.CompletedTask;
            }

            record.NextRunAtUnixMs = nextRunAtUnixMs;
            record.Enabled = enabled;
            // A null lastRunAtUnixMs keeps the previous value, so LastRunAtUnixMs cannot be
            // cleared through this method.
            if (lastRunAtUnixMs.HasValue)
            {
                record.LastRunAtUnixMs = lastRunAtUnixMs;
            }

            // UpdatedAtUnixMs is one of the fields Matches compares, so a snapshot taken at a
            // different millisecond no longer matches after this stamp.
            record.UpdatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        return Task.CompletedTask;
    }

    public Task<bool> TryUpdateScheduleAsync(
        ScheduledTaskRecord expected,
        long nextRunAtUnixMs,
        bool enabled,
        long? lastRunAtUnixMs,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before the lock; once inside, the update runs to
        // completion.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Compare-and-set: a missing task or any differing compared field returns false with
            // nothing changed, which tells the caller its snapshot is stale.
            if (!_tasks.TryGetValue(expected.Id, out var record) || !Matches(record, expected))
            {
                return Task.FromResult(false);
            }

            record.NextRunAtUnixMs = nextRunAtUnixMs;
            record.Enabled = enabled;
            if (lastRunAtUnixMs.HasValue)
            {
                record.LastRunAtUnixMs = lastRunAtUnixMs;
            }

            record.UpdatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Compares every schedule, content and ownership field plus UpdatedAtUnixMs; Id is already
    /// matched by the dictionary lookup, and CreatedAtUnixMs is not compared. String == is ordinal
    /// equality.
    /// </summary>
    private static bool Matches(ScheduledTaskRecord task, ScheduledTaskRecord expected) =>
        task.UpdatedAtUnixMs == expected.UpdatedAtUnixMs
        && task.NextRunAtUnixMs == expected.NextRunAtUnixMs
        && task.LastRunAtUnixMs == expected.LastRunAtUnixMs
        && task.Enabled == expected.Enabled
        && task.Repeat == expected.Repeat
        && task.OneShotAtLocal == expected.OneShotAtLocal
        && task.TimeOfDay == expected.TimeOfDay
        && task.DayOfWeek == expected.DayOfWeek
        && task.DayOfMonth == expected.DayOfMonth
        && task.Title == expected.Title
        && task.Prompt == expected.Prompt
        && task.ConversationId == expected.ConversationId
        && task.DeviceId == expected.DeviceId;

    public async Task<ClaimResult?> TryClaimCurrentAsync(ScheduledTaskRecord expected, ScheduledTaskClaim claim, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Task<ClaimResult> claimTask;
        lock (_gate)
        {
            // Null means the snapshot check failed (task gone, disabled or changed) and nothing
            // was claimed; this differs from a ClaimResult with Created false, which means the key
            // already had a run.
            if (!_tasks.TryGetValue(expected.Id, out var task) || !task.Enabled || !Matches(task, expected))
            {
                return null;
            }

            // TryClaimAsync is called while _gate is held; Monitor is re-entrant, so its own lock
            // succeeds, and because it completes synchronously, the check and the claim form one
            // atomic step. The await comes after the lock because awaiting inside a lock statement
            // is not allowed.
            claimTask = TryClaimAsync(claim, cancellationToken);
        }

        return await claimTask.ConfigureAwait(false);
    }

    public Task<ClaimResult> TryClaimAsync(ScheduledTaskClaim claim, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Both lookups must succeed to reuse a run; the existing record is returned as a copy
            // with Created false and is not overwritten, whatever its status.
            if (_runIdByIdempotencyKey.TryGetValue(claim.IdempotencyKey, out var existingId)
                && _runs.TryGetValue(existingId, out var existing))
            {
                return Task.FromResult(new ClaimResult(Clone(existing), false));
            }

            // Each new run starts Pending with no start, finish or error fields; callers move it
            // on with TransitionAsync.
            var run = new ScheduledTaskRunRecord
            {
                RunId = Guid.NewGuid().ToString("N"),
                TaskId = claim.TaskId,
                IdempotencyKey = claim.IdempotencyKey,
                TriggerUnixMs = claim.TriggerUnixMs,
                Source = claim.Source,
                Status = ScheduledTaskRunStatus.Pending,
                ConversationId = claim.ConversationId,
                DeviceId = claim.DeviceId,
            };
            _runs[run.RunId] = run;
            // Written in the same locked step as the run, so the key and the run become visible
            // together.
            _runIdByIdempotencyKey[run.IdempotencyKey] = run.RunId;
            return Task.FromResult(new ClaimResult(Clone(run), true));
        }
    }

    public Task<bool> TransitionAsync(ScheduledTaskTransition transition, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (!_runs.TryGetValue(transition.RunId, out var run))
            {
                return Task.FromResult(false);
            }

            // First-transition-wins: once a run is Succeeded, Failed, Interrupted or Missed, later
            // transitions return false and leave every field as it is. Moves between non-terminal
            // statuses are accepted in any order.
            if (ScheduledTaskRunStates.IsTerminal(run.Status))
            {
                return Task.FromResult(false);
            }

            run.Status = transition.Status;
            // Null values in the transition keep the run's current values, so a transition can set
            // these fields but not clear them.
            if (transition.StartedAtUnixMs.HasValue)
            {
                run.StartedAtUnixMs = transition.StartedAtUnixMs;
            }

            if (transition.FinishedAtUnixMs.HasValue)
            {
                run.FinishedAtUnixMs = transition.FinishedAtUnixMs;
            }

            if (transition.TurnId is not null)
            {
                run.TurnId = transition.TurnId;
            }

            if (transition.AssistantMessageId is not null)
            {
                run.AssistantMessageId = transition.AssistantMessageId;
            }

            if (transition.PendingMessageId is not null)
            {
                run.PendingMessageId = transition.PendingMessageId;
            }

            if (transition.ErrorCode is not null)
            {
                run.ErrorCode = transition.ErrorCode;
            }

            if (transition.ErrorMessage is not null)
            {
                run.ErrorMessage = transition.ErrorMessage;
            }

            return Task.FromResult(true);
        }
    }

    public Task<IReadOnlyList<ScheduledTaskRunRecord>> ListRunsAsync(string taskId, int limit, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Newest trigger first; the limit is clamped to at least 1, so a limit of 0 returns
            // the most recent run if the task has any.
            var runs = _runs.Values
                .Where(r => string.Equals(r.TaskId, taskId, StringComparison.Ordinal))
                .OrderByDescending(r => r.TriggerUnixMs)
                .Take(Math.Max(1, limit))
                .Select(Clone)
                .ToArray();
            return Task.FromResult<IReadOnlyList<ScheduledTaskRunRecord>>(runs);
        }
    }

    public Task<IReadOnlyList<ScheduledTaskRunRecord>> ListLatestCompletedRunsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Counts only runs of tasks still present, with status Succeeded or Failed and a
            // positive finish time; a null FinishedAtUnixMs compares false against 0 and is
            // excluded. Within each task the latest finish wins, with ties broken by later trigger
            // and then by smaller RunId. Example: runs of task A finishing at 500 and 700 yield
            // the 700 run. The final list is ordered by finish time descending, then by task id.
            var runs = _runs.Values
                .Where(r => _tasks.ContainsKey(r.TaskId)
                    && r.Status is ScheduledTaskRunStatus.Succeeded or ScheduledTaskRunStatus.Failed
                    && r.FinishedAtUnixMs > 0)
                .GroupBy(r => r.TaskId, StringComparer.Ordinal)
                .Select(group => group
                    .OrderByDescending(r => r.FinishedAtUnixMs)
                    .ThenByDescending(r => r.TriggerUnixMs)
                    .ThenBy(r => r.RunId, StringComparer.Ordinal)
                    .First())
                .OrderByDescending(r => r.FinishedAtUnixMs)
                .ThenBy(r => r.TaskId, StringComparer.Ordinal)
                .Select(Clone)
                .ToArray();
            return Task.FromResult<IReadOnlyList<ScheduledTaskRunRecord>>(runs);
        }
    }

    public Task<IReadOnlyList<ScheduledTaskRunRecord>> ListUnfinishedAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Selects statuses numerically between Pending and Running inclusive, so this depends
            // on the enum's declared order; results are ordered oldest trigger first.
            var runs = _runs.Values
                .Where(r => r.Status is >= ScheduledTaskRunStatus.Pending and <= ScheduledTaskRunStatus.Running)
                .OrderBy(r => r.TriggerUnixMs)
                .Select(Clone)
                .ToArray();
            return Task.FromResult<IReadOnlyList<ScheduledTaskRunRecord>>(runs);
        }
    }

    public Task<int> RecoverInterruptedAsync(long nowUnixMs, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            var recovered = 0;
            // Changing run properties during the loop is permitted because the dictionary itself
            // is not modified.
            foreach (var run in _runs.Values)
            {
                if (run.Status is ScheduledTaskRunStatus.Pending or ScheduledTaskRunStatus.Running)
                {
                    run.Status = ScheduledTaskRunStatus.Interrupted;
                    // ??= keeps any finish time or error already recorded and fills in only
                    // missing ones; Interrupted is terminal, so later TransitionAsync calls on
                    // these runs return false.
                    run.FinishedAtUnixMs ??= nowUnixMs;
                    run.ErrorCode ??= "process_exit";
                    run.ErrorMessage ??= "daemon exited while this run was executing";
                    recovered++;
                }
            }

            return Task.FromResult(recovered);
        }
    }

    /// <summary>
    /// Copies every property into a new instance; used on each path into and out of the task table
    /// so callers and stored records are separate objects.
    /// </summary>
    private static ScheduledTaskRecord Clone(ScheduledTaskRecord source) => new()
    {
        Id = source.Id,
        Title = source.Title,
        Prompt = source.Prompt,
        Repeat = source.Repeat,
        OneShotAtLocal = source.OneShotAtLocal,
        TimeOfDay = source.TimeOfDay,
        DayOfWeek = source.DayOfWeek,
        DayOfMonth = source.DayOfMonth,
        NextRunAtUnixMs = source.NextRunAtUnixMs,
        LastRunAtUnixMs = source.LastRunAtUnixMs,
        Enabled = source.Enabled,
        ConversationId = source.ConversationId,
        DeviceId = source.DeviceId,
        CreatedAtUnixMs = source.CreatedAtUnixMs,
        UpdatedAtUnixMs = source.UpdatedAtUnixMs,
    };

    /// <summary>
    /// Same copying for runs; TransitionAsync and RecoverInterruptedAsync are the only methods here
    /// that edit a stored run, and both do so under the lock.
    /// </summary>
    private static ScheduledTaskRunRecord Clone(ScheduledTaskRunRecord source) => new()
    {
        RunId = source.RunId,
        TaskId = source.TaskId,
        IdempotencyKey = source.IdempotencyKey,
        TriggerUnixMs = source.TriggerUnixMs,
        Source = source.Source,
        Status = source.Status,
        StartedAtUnixMs = source.StartedAtUnixMs,
        FinishedAtUnixMs = source.FinishedAtUnixMs,
        ConversationId = source.ConversationId,
        TurnId = source.TurnId,
        AssistantMessageId = source.AssistantMessageId,
        PendingMessageId = source.PendingMessageId,
        DeviceId = source.DeviceId,
        ErrorCode = source.ErrorCode,
        ErrorMessage = source.ErrorMessage,
    };
}
