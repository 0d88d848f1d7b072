/*
 * Serves staff read views: a status-filtered task list, a dashboard overview of counts and reward
 * totals, the audit log, and outbox entries. Each public method first checks that a supplied
 * operation context names the same actor as the caller. It then asks the authorization service for
 * a permission, and only after that reads from the task repository, actor directory, audit writer
 * or outbox reader. Results are projected into response records and materialised with ToArray, so
 * callers receive arrays rather than deferred queries. The overview is the heaviest path: it loads
 * all tasks, actors and audit records, may count pending human actions, and checks two permissions
 * for every actor.
 */
namespace BraneRen.Milanor.Application;

using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

/// <summary>
/// Staff read views over tasks, audit and outbox. Every call checks that the context actor matches
/// the caller before checking permission.
/// </summary>
public sealed class OperationsService : IOperationsService
{
    private readonly ITaskRepository _taskRepository;
    private readonly IActorDirectory _actorDirectory;
    private readonly IAuditWriter _auditWriter;
    private readonly IOutboxReader _outboxReader;
    /// <summary>
    /// Only the overview uses this, to count pending human actions.
    /// </summary>
    private readonly IOperationsAutomationService _automationService;
    private readonly IMilanorAuthorization _authorization;
    /// <summary>
    /// Only the overview reads the clock, to find the start of the current UTC day for the audit
    /// count.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public OperationsService(
        ITaskRepository taskRepository,
        IActorDirectory actorDirectory,
        IAuditWriter auditWriter,
        IOutboxReader outboxReader,
        IOperationsAutomationService automationService,
        IMilanorAuthorization authorization,
        TimeProvider timeProvider)
    {
        _taskRepository = taskRepository;
        _actorDirectory = actorDirectory;
        _auditWriter = auditWriter;
        _outboxReader = outboxReader;
        _automationService = automationService;
        _authorization = authorization;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Returns each task matching the optional status with the distinct ids of suppliers whose
    /// assignments are active. For example, two active assignments from one supplier plus one
    /// inactive assignment give a single supplier id.
    /// </summary>
    public async Task<IReadOnlyList<OperationsTaskResponse>> ListTasksAsync(
        string actorId,
        string? status,
        CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        // The context check runs before the permission lookup, so a mismatched caller is rejected
        // without consulting authorization.
        EnsureContextActor(actorId, context);
        await _authorization.EnsureAsync(actorId, MilanorAction.ViewOperations, cancellationToken: cancellationToken);
        MilanorTaskStatus? taskStatus = null;
        // An empty or whitespace status means no filter. Enum.TryParse also accepts numeric
        // strings, even ones that match no member.
        if (!string.IsNullOrWhiteSpace(status))
        {
            if (!Enum.TryParse(status, ignoreCase: true, out MilanorTaskStatus parsed))
            {
                // An unrecognised status name fails the whole call instead of falling back to no
                // filter.
                throw new DomainValidationException($"未知的任务状态「{status}」。");
            }
            taskStatus = parsed;
        }
        // taskStatus is still null here when no status text was given.
        var tasks = await _taskRepository.ListAsync(taskStatus, cancellationToken);
        return tasks.Select(task => new OperationsTaskResponse(
            task.Id,
            task.RequesterId,
            task.Title,
            task.Status.ToString(),
            task.Assignments
                .Where(assignment => assignment.IsActive)
                .Select(assignment => assignment.SupplierId)
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            task.PublishedAt,
            task.Version,
            task.RewardAmount,
            task.RewardCurrency,
            task.RewardStatus.ToString()))
            .ToArray();
    }

    /// <summary>
    /// Every counter is computed in memory over the full lists loaded below, so the cost grows with
    /// the number of tasks, actors and audit records.
    /// </summary>
    public async Task<OperationsOverviewResponse> GetOverviewAsync(
        string actorId,
        CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        EnsureContextActor(actorId, context);
        await _authorization.EnsureAsync(actorId, MilanorAction.ViewOperations, cancellationToken: cancellationToken);
        // No status is passed here, unlike in ListTasksAsync.
        var tasks = await _taskRepository.ListAsync(cancellationToken: cancellationToken);
        var actors = await _actorDirectory.ListAsync(cancellationToken);
        // The audit list is loaded without a task id, and only records from the current UTC day
        // are counted from it.
        var audit = await _auditWriter.ListAsync(cancellationToken: cancellationToken);
        var pendingHumanActions = 0;
        // Without a context the pending human-action count stays 0. If the caller may not see
        // those actions, it is reported as 0 instead of failing the overview.
        if (context is not null)
        {
            try
            {
                // The status is passed as the literal text "Pending", and only the length of the
                // returned list is kept.
                pendingHumanActions = (await _automationService.ListHumanActionsAsync("Pending", context, cancellationToken)).Count;
            }
            catch (ForbiddenOperationException)
            {
                pendingHumanActions = 0;
            }
        }
        var operationsActors = 0;
        // This makes two authorization calls per actor. An actor counts only if both the page
        // permission and the view permission pass.
        foreach (var actor in actors)
        {
            try
            {
                // If the page permission throws, the view permission is not checked and the actor
                // is skipped.
                await _authorization.EnsureAsync(actor.Id, MilanorAction.ViewOperationsPage, cancellationToken: cancellationToken);
                await _authorization.EnsureAsync(actor.Id, MilanorAction.ViewOperations, cancellationToken: cancellationToken);
                operationsActors++;
            }
            catch (ForbiddenOperationException)
            {
                // 仅统计真实拥有运营工作台访问权的账户。
            }
        }

        var now = _timeProvider.GetUtcNow();
        // This is midnight UTC of the current UTC day. For example, at 15:30 UTC the audit count
        // covers records from 00:00 UTC onward.
        var todayStart = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, TimeSpan.Zero);
        // Assignment-based counters are per task, not per assignment, and they can overlap: a task
        // with both a Submitted and a PreChecked assignment counts in both. The first reward total
        // includes settled tasks, so the settled total is part of it. A missing amount adds 0. For
        // example, amounts of 100 (Declared), 50 (Settled) and null (ReadyForSettlement) give
        // totals of 150 and 50.
        return new OperationsOverviewResponse(
            tasks.Count,
            tasks.Count(task => task.Status is MilanorTaskStatus.Published or MilanorTaskStatus.VersionConfirmed),
            tasks.Count(task => task.Status == MilanorTaskStatus.InProgress),
            tasks.Count(task => task.Assignments.Any(item => item.Status == AssignmentStatus.Submitted)),
            tasks.Count(task => task.Assignments.Any(item => item.Status == AssignmentStatus.PreChecked)),
            tasks.Count(task => task.Status == MilanorTaskStatus.Completed),
            tasks.Count(task => task.Status == MilanorTaskStatus.Disputed),
            tasks.Count(task => task.Status == MilanorTaskStatus.Closed),
            actors.Count,
            operationsActors,
            actors.Count(actor => !actor.IsActive),
            pendingHumanActions,
            tasks.Where(task => task.RewardStatus is MilanorRewardStatus.Declared or MilanorRewardStatus.ReadyForSettlement or MilanorRewardStatus.Settled)
                .Sum(task => task.RewardAmount ?? 0),
            tasks.Where(task => task.RewardStatus == MilanorRewardStatus.Settled)
                .Sum(task => task.RewardAmount ?? 0),
            audit.Count(record => record.OccurredAt >= todayStart),
            now,
            tasks.Count(task => task.Status == MilanorTaskStatus.Cancelled));
    }

    /// <summary>
    /// Requires the audit permission. The optional task id is passed unchanged to the audit writer.
    /// </summary>
    public async Task<IReadOnlyList<AuditResponse>> ListAuditAsync(
        string actorId,
        Guid? taskId,
        CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        EnsureContextActor(actorId, context);
        await _authorization.EnsureAsync(actorId, MilanorAction.ViewAudit, cancellationToken: cancellationToken);
        // The record order from the audit writer is kept in the response.
        var records = await _auditWriter.ListAsync(taskId, cancellationToken);
        return records.Select(record => new AuditResponse(
            record.Id,
            record.Action,
            record.ActorId,
            record.TaskId,
            record.RequestId,
            record.IdempotencyKey,
            record.OccurredAt,
            record.Metadata))
            .ToArray();
    }

    /// <summary>
    /// includeProcessed is passed straight to the outbox reader. Each response carries the
    /// processing time, attempt count and last error of its record.
    /// </summary>
    public async Task<IReadOnlyList<OutboxResponse>> ListOutboxAsync(
        string actorId,
        bool includeProcessed,
        CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        EnsureContextActor(actorId, context);
        // The outbox is gated by the audit permission, not the operations one.
        await _authorization.EnsureAsync(actorId, MilanorAction.ViewAudit, cancellationToken: cancellationToken);
        var records = await _outboxReader.ListAsync(includeProcessed, cancellationToken);
        return records.Select(record => new OutboxResponse(
            record.Id,
            record.EventType,
            record.AggregateType,
            record.AggregateId,
            record.OccurredAt,
            record.ProcessedAt,
            record.Attempts,
            record.LastError))
            .ToArray();
    }

    /// <summary>
    /// A null context skips the check. On a mismatch it always reports ViewOperations, whichever
    /// view was requested.
    /// </summary>
    private static void EnsureContextActor(string actorId, OperationContext? context)
    {
        // The comparison is ordinal, so ids that differ only in letter case count as a mismatch.
        // The exception names the context's actor, not the actorId argument.
        if (context is not null && !string.Equals(actorId, context.ActorId, StringComparison.Ordinal))
        {
            throw new ForbiddenOperationException(context.ActorId, MilanorAction.ViewOperations);
        }
    }
}
