/*
 * Persistence for scheduled tasks and their runs: records looked up by id or by conversation,
 * batches of due tasks, schedule updates, claims, run transitions and recovery. Time parameters
 * are long values named as Unix milliseconds.
 */
using BraneRen.Core.Entities;

namespace BraneRen.Core.Interfaces;

public interface IScheduledTaskStore
{
    Task<ScheduledTaskRecord> GetAsync(
        string taskId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ScheduledTaskRecord>> ListAsync(
        string conversationId, CancellationToken cancellationToken = default);
    Task UpsertAsync(
        ScheduledTaskRecord record, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(
        string taskId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the current time and an int limit on how many records come back.
    /// </summary>
    Task<IReadOnlyList<ScheduledTaskRecord>> ListDueAsync(
        long nowUnixMs, int limit, CancellationToken cancellationToken = default);
    Task UpdateScheduleAsync(
        string taskId, long nextRunAtUnixMs, bool enabled,
        long? lastRunAtUnixMs, CancellationToken cancellationToken = default);
    /// <summary>
    /// UpdateScheduleAsync identifies the task by id, while this variant takes the whole expected
    /// record and returns a bool.
    /// </summary>
    Task<bool> TryUpdateScheduleAsync(
        ScheduledTaskRecord expected, long nextRunAtUnixMs, bool enabled,
        long? lastRunAtUnixMs, CancellationToken cancellationToken = default);
    /// <summary>
    /// This result is non-nullable, whereas TryClaimCurrentAsync returns a nullable result and also
    /// takes the expected record.
    /// </summary>
    Task<ClaimResult> TryClaimAsync(
        ScheduledTaskClaim claim, CancellationToken cancellationToken = default);
    Task<ClaimResult?> TryClaimCurrentAsync(
        ScheduledTaskRecord expected,
        ScheduledTaskClaim claim,
        CancellationToken cancellationToken = default);
    Task<bool> TransitionAsync(
        ScheduledTaskTransition transition,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ScheduledTaskRunRecord>> ListRunsAsync(
        string taskId, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ScheduledTaskRunRecord>> ListLatestCompletedRunsAsync(
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ScheduledTaskRunRecord>> ListUnfinishedAsync(
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the current time and returns a count.
    /// </summary>
    Task<int> RecoverInterruptedAsync(
        long nowUnixMs, CancellationToken cancellationToken = default);
}
