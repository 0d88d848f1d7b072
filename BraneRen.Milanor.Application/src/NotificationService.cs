/*
 * Builds a per-actor notification feed from two sources: events on tasks where the actor is the
 * requester or a supplier, and active system messages aimed at the actor's role. CollectAsync
 * gathers both on every call, Build marks each item read or unread against the read store, sorts
 * them and truncates them. The mark-read methods first write keys to the read store and then
 * return a fresh ListAsync, so callers always get the updated feed and unread count.
 */
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

/// <summary>
/// Holds no per-request state: every feed is recomputed from the repositories, and only read
/// markers are persisted, keyed by the strings produced in CollectAsync.
/// </summary>
public sealed class NotificationService(
    ITaskRepository taskRepository,
    INotificationReadStore readStore,
    ISystemMessageStore systemMessageStore,
    IActorDirectory actorDirectory) : INotificationService
{
    /// <summary>
    /// Used when the caller passes zero or a negative limit; positive limits are instead capped at
    /// 200 in Build.
    /// </summary>
    private const int DefaultLimit = 50;

    private readonly ITaskRepository taskRepository = taskRepository;
    private readonly INotificationReadStore readStore = readStore;
    private readonly ISystemMessageStore systemMessageStore = systemMessageStore;
    private readonly IActorDirectory actorDirectory = actorDirectory;

    public async Task<NotificationFeedResponse> ListAsync(string actorId, int limit, CancellationToken cancellationToken)
    {
        var all = await CollectAsync(actorId, cancellationToken);
        var readKeys = await readStore.ListReadKeysAsync(actorId, cancellationToken);
        return Build(all, readKeys, limit);
    }

    public async Task<NotificationFeedResponse> MarkReadAsync(
        string actorId,
        IReadOnlyList<string> ids,
        int limit,
        CancellationToken cancellationToken)
    {
        // An empty id list skips the store write but still returns the current feed.
        if (ids.Count > 0)
        {
            await readStore.MarkReadAsync(actorId, ids, cancellationToken);
        }

        return await ListAsync(actorId, limit, cancellationToken);
    }

    public async Task<NotificationFeedResponse> MarkAllReadAsync(string actorId, int limit, CancellationToken cancellationToken)
    {
        // 取当前所有通知 key（含已读/未读）后整批标记，避免依赖单条 ID。
        var all = await CollectAsync(actorId, cancellationToken);
        // The keys written here are the same strings used for read lookups in Build, so system
        // messages are covered as well as task events.
        if (all.Count > 0)
        {
            await readStore.MarkReadAsync(actorId, all.Select(item => item.Key).ToArray(), cancellationToken);
        }

        return await ListAsync(actorId, limit, cancellationToken);
    }

    private async Task<List<PendingNotification>> CollectAsync(string actorId, CancellationToken cancellationToken)
    {
        // Passing a null status loads every task, and filtering by participation happens in memory
        // below, so cost grows with the total task count.
        var tasks = await taskRepository.ListAsync(status: null, cancellationToken: cancellationToken);
        var result = new List<PendingNotification>();

        foreach (var task in tasks)
        {
            var isRequester = string.Equals(task.RequesterId, actorId, StringComparison.Ordinal);
            var isSupplier = task.Assignments.Any(assignment => string.Equals(assignment.SupplierId, actorId, StringComparison.Ordinal));
            // A task the actor neither requested nor holds any assignment on contributes no
            // notifications.
            if (!isRequester && !isSupplier)
            {
                continue;
            }

            foreach (var taskEvent in task.Events)
            {
                // Actors are never notified about their own actions.
                if (string.Equals(taskEvent.ActorId, actorId, StringComparison.Ordinal))
                {
                    continue;
                }

                // 供应方只能看到自己那次接取尝试的事件；需求方可以看到整条任务的事件。
                if (!isRequester && taskEvent.Data.TryGetValue("assignmentId", out var rawAssignmentId)
                    && Guid.TryParse(rawAssignmentId, out var assignmentId))
                {
                    // This filter applies only when the event carries a parsable assignmentId;
                    // supplier-side events without one fall through to Describe.
                    var attempt = task.Assignments.FirstOrDefault(item => item.Id == assignmentId);
                    // Skips events about another supplier's attempt, or about an assignment id not
                    // present on the task.
                    if (attempt is null || !string.Equals(attempt.SupplierId, actorId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                }

                // Describe decides per role; a null result means this event type produces nothing
                // for this viewer.
                var described = Describe(taskEvent, task, isRequester);
                if (described is null)
                {
                    continue;
                }

                var (title, body) = described.Value;
                // Two events on one task with the same name and the same UTC tick produce the same
                // key and therefore share one read state.
                var key = BuildKey(task.Id, taskEvent);
                result.Add(new PendingNotification(
                    key,
                    new NotificationResponse(
                        key,
                        taskEvent.Name,
                        title,
                        body,
                        task.Id,
                        task.Title,
                        taskEvent.ActorId,
                        taskEvent.OccurredAt,
                        false)));
            }
        }

        // System messages are appended after task events; the ordering in Build moves them to the
        // front anyway.
        await AppendSystemMessagesAsync(actorId, result, cancellationToken);
        return result;
    }

    private async Task AppendSystemMessagesAsync(
        string actorId,
        List<PendingNotification> result,
        CancellationToken cancellationToken)
    {
        var actor = await actorDirectory.GetAsync(actorId, cancellationToken);
        // Unknown or inactive actors receive task notifications but no system messages.
        if (actor is null || !actor.IsActive)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var messages = await systemMessageStore.ListAsync(includeInactive: false, cancellationToken);
        foreach (var message in messages)
        {
            if (!message.IsActive)
            {
                continue;
            }
            // Expiry is inclusive: a message whose ExpiresAt equals the current time is already
            // hidden.
            if (message.ExpiresAt.HasValue && message.ExpiresAt.Value <= now)
            {
                continue;
            }
            if (!MatchesAudience(message.Audience, actor.Role))
            {
                continue;
            }

            // The "N" format gives 32 hex digits without hyphens, giving a key prefix that task
            // keys, which start with a GUID, never carry.
            var key = $"system:{message.Id:N}";
            result.Add(new PendingNotification(
                key,
                new NotificationResponse(
                    key,
                    "SystemMessage",
                    message.Title,
                    message.Body,
                    null,
                    null,
                    message.CreatedBy,
                    message.CreatedAt,
                    false,
                    message.Level)));
        }
    }

    private static bool MatchesAudience(string? audience, MilanorActorRole role)
    {
        // A blank audience or "all" in any letter case targets every role.
        if (string.IsNullOrWhiteSpace(audience) || audience.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The five characters of "role:" are cut off and the rest is trimmed, so "ROLE: X "
        // matches a role whose enum name is X, ignoring case.
        return audience.StartsWith("role:", StringComparison.OrdinalIgnoreCase)
            && string.Equals(audience[5..].Trim(), role.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static NotificationFeedResponse Build(List<PendingNotification> all, IReadOnlySet<string> readKeys, int limit)
    {
        // System messages sort before task events; within each group, newer items come first.
        // IsRead is applied through a with-copy, so the collected items keep false.
        var ordered = all
            .OrderByDescending(item => item.Notification.Type == "SystemMessage")
            .ThenByDescending(item => item.Notification.OccurredAt)
            .Select(item => item.Notification with { IsRead = readKeys.Contains(item.Key) })
            .ToArray();
        // The unread count covers the whole feed, not just the truncated page.
        var unreadCount = ordered.Count(item => !item.IsRead);
        // For example, limit 0 gives 50, limit 500 gives 200 and limit 30 gives 30.
        var take = limit <= 0 ? DefaultLimit : Math.Min(limit, 200);
        var notifications = ordered.Take(take).ToArray();
        return new NotificationFeedResponse(notifications, unreadCount);
    }

    /// <summary>
    /// The key has the form taskIdInHex:EventName:UtcTicks, so the same event seen later yields the
    /// same key and its read marker still matches.
    /// </summary>
    private static string BuildKey(Guid taskId, TaskEvent taskEvent)
        => $"{taskId:N}:{taskEvent.Name}:{taskEvent.OccurredAt.UtcTicks}";

    /// <summary>
    /// Some events only produce text for the requester and some only for suppliers; events not
    /// handled in the switch always yield null.
    /// </summary>
    private static (string Title, string Body)? Describe(TaskEvent taskEvent, MilanorTask task, bool isRequester)
    {
        var actor = taskEvent.ActorId;
        var taskTitle = task.Title;

        switch (taskEvent.Name)
        {
            case "AssignmentRequested":
                return isRequester
                    ? ("有人报名接取", $"{actor} 报名了你的任务「{taskTitle}」，等待你确认。")
                    : null;
            case "AssignmentClaimed":
                return isRequester
                    ? ("任务已被接取", $"{actor} 接取了「{taskTitle}」。")
                    : null;
            case "AssignmentApproved":
                return isRequester
                    ? null
                    : ("接取申请已通过", $"你对「{taskTitle}」的接取申请已通过，可以开始交付。");
            case "AssignmentRejected":
                return isRequester
                    ? null
                    : ("接取申请被拒绝", $"你对「{taskTitle}」的接取申请未通过。{ReadReason(taskEvent)}");
            case "DeliverySubmitted":
                return isRequester
                    ? ("收到交付物", $"{actor} 提交了「{taskTitle}」的交付物，等待你验收。")
                    : null;
            case "DeliveryPrechecked":
                // Shown to both requester and supplier, with no role check.
                return ("交付物预检通过", $"「{taskTitle}」的交付物已通过预检，等待需求方验收。");
            case "AssignmentAccepted":
            case "TaskAccepted":
                return isRequester
                    ? null
                    : ("需求方已验收", $"「{taskTitle}」已被验收，等待奖励结算。");
            case "DeliveryReworkRequested":
                return isRequester
                    ? null
                    : ("交付需要修改", $"「{taskTitle}」收到返工要求。{ReadReason(taskEvent)}");
            case "RewardSettled":
                return isRequester
                    ? null
                    : ("奖励已结算", $"「{taskTitle}」的本次奖励已记入余额。");
            case "TaskReviewRejected":
                return ("任务未通过运营复核", $"「{taskTitle}」被运营驳回。{ReadReason(taskEvent)}");
            case "TaskCancelled":
                return ("任务已取消", $"「{taskTitle}」已被取消。{ReadReason(taskEvent)}");
            case "TaskClosed":
                return ("任务已关闭", $"「{taskTitle}」已关闭。");
            case "DisputeOpened":
                return ("任务出现争议", $"「{taskTitle}」有新的争议需要处理。{ReadReason(taskEvent)}");
            case "DisputeResolved":
                return ("争议已处理", $"「{taskTitle}」的争议已处理完成。{ReadReason(taskEvent)}");
            case "RewardSettlementReady":
                return ("奖励待结算", $"「{taskTitle}」的奖励已进入待结算状态。");
            case "RewardStageReleased":
                return ("奖励已释放", $"「{taskTitle}」有一笔奖励已释放。");
            case "AssignmentExpired":
                return isRequester
                    ? null
                    : ("接取已超时", $"你在「{taskTitle}」的接取已超时。");
            case "AssignmentReleased":
                return ("接取已释放", $"「{taskTitle}」的接取名额已释放。");
            default:
                return null;
        }
    }

    // 把驳回/返工的原因带进通知文案，方案允许拒绝时说明原因。
    private static string ReadReason(TaskEvent taskEvent)
    {
        // A non-blank reason takes precedence over resolution; when neither is present the empty
        // result makes the message end without a trailing explanation.
        if (taskEvent.Data.TryGetValue("reason", out var reason) && !string.IsNullOrWhiteSpace(reason))
        {
            return reason;
        }

        if (taskEvent.Data.TryGetValue("resolution", out var resolution) && !string.IsNullOrWhiteSpace(resolution))
        {
            return resolution;
        }

        return string.Empty;
    }

    /// <summary>
    /// Pairs the lookup key with the response so that Build can resolve read state before it copies
    /// the notification.
    /// </summary>
    private sealed record PendingNotification(string Key, NotificationResponse Notification);
}
