/*
 * Builds read-only view models for a task's event timeline, its assignments and their reward
 * entries, turning response contracts into display text and permission flags. Each assignment row
 * fixes, once in its constructor, which actions the current actor may take by comparing the actor
 * id with the task's requester and the assignment's supplier and by checking status strings. The
 * actions themselves run through callbacks supplied by the caller and keyed by assignment id.
 * EngagementDisplay maps assignment and entry status codes to Chinese labels and returns any
 * unknown code unchanged.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed class TimelineItemViewModel
{
    public TimelineItemViewModel(TaskEventResponse taskEvent)
    {
        ArgumentNullException.ThrowIfNull(taskEvent);
        Name = Display.Event(taskEvent.Name);
        Meta = Display.Date(taskEvent.OccurredAt) + " · " + Display.Actor(taskEvent.ActorId);
    }

    public string Name { get; }
    public string Meta { get; }
    /// <summary>
    /// Init-only, so the creator sets these with an object initializer; the constructor leaves both
    /// false.
    /// </summary>
    public bool IsLatest { get; init; }
    public bool HasOlderEvent { get; init; }
}

public sealed class AssignmentRowViewModel
{
    public AssignmentRowViewModel(TaskResponse task, AssignmentResponse assignment, string actorId, Func<Guid, Task> approve, Func<Guid, Task> reject, Func<Guid, Task> release, Func<Guid, Task> pick, Func<Guid, string?, Task> releaseStage, Func<Guid, Task> settle)
    {
        Id = assignment.Id;
        SupplierText = Display.Actor(assignment.SupplierId);
        StatusText = EngagementDisplay.AssignmentStatus(assignment.Status);
        HasQuantity = assignment.Quantity.HasValue;
        QuantityText = assignment.Quantity.HasValue ? $"{assignment.Quantity.Value:0.##} 件" : string.Empty;
        HasReward = assignment.RewardAmount.HasValue;
        RewardText = assignment.RewardAmount.HasValue ? $"应付 {assignment.RewardAmount.Value:0.00}" : string.Empty;
        // Ordinal comparison, so ids must match exactly, including case.
        var isRequester = string.Equals(task.RequesterId, actorId, StringComparison.Ordinal);
        var isSupplier = string.Equals(assignment.SupplierId, actorId, StringComparison.Ordinal);
        CanApprove = isRequester && assignment.Status == "Applied";
        // Picking needs a Contest claim mode, matched case-insensitively, and a Submitted
        // assignment; a null ClaimPolicy makes this false.
        CanPick = isRequester && string.Equals(task.ClaimPolicy?.Mode, "Contest", StringComparison.OrdinalIgnoreCase) && assignment.Status == "Submitted";
        // Either the supplier or the requester may release, but only while the assignment is
        // Applied or Claimed.
        CanRelease = (isSupplier || isRequester) && assignment.Status is "Applied" or "Claimed";
        // Settling needs an Accepted assignment with at least one Earned entry and no Pending
        // entry; Earned plus Pending entries stay unsettleable until the pending stage is
        // released.
        CanSettle = isRequester && assignment.Status == "Accepted" && assignment.RewardEntries.Any(entry => entry.Status == "Earned") && !assignment.RewardEntries.Any(entry => entry.Status == "Pending");
        // The can-execute predicates read get-only flags, so they never change for this instance;
        // showing a new state requires building a new row.
        ApproveCommand = new AsyncRelayCommand(() => approve(Id), () => CanApprove);
        // Reject is gated by the same flag as approve.
        RejectCommand = new AsyncRelayCommand(() => reject(Id), () => CanApprove);
        PickCommand = new AsyncRelayCommand(() => pick(Id), () => CanPick);
        ReleaseCommand = new AsyncRelayCommand(() => release(Id), () => CanRelease);
        SettleCommand = new AsyncRelayCommand(() => settle(Id), () => CanSettle);
        // Each entry receives isRequester as its release permission, so only the requester can
        // release a stage.
        Entries = assignment.RewardEntries.Select(entry => new RewardEntryRowViewModel(entry, isRequester, releaseStage, assignment.Id)).ToArray();
    }

    public Guid Id { get; }
    public string SupplierText { get; }
    public string StatusText { get; }
    public string QuantityText { get; }
    public bool HasQuantity { get; }
    public string RewardText { get; }
    public bool HasReward { get; }
    public bool CanApprove { get; }
    public bool CanPick { get; }
    public bool CanRelease { get; }
    public bool CanSettle { get; }
    public bool HasEntries => Entries.Count > 0;
    public IReadOnlyList<RewardEntryRowViewModel> Entries { get; }
    public AsyncRelayCommand ApproveCommand { get; }
    public AsyncRelayCommand RejectCommand { get; }
    public AsyncRelayCommand PickCommand { get; }
    public AsyncRelayCommand ReleaseCommand { get; }
    public AsyncRelayCommand SettleCommand { get; }
}

public sealed class RewardEntryRowViewModel
{
    public RewardEntryRowViewModel(AssignmentRewardEntryResponse entry, bool canRelease, Func<Guid, string?, Task> releaseStage, Guid assignmentId)
    {
        // A blank StageKey is shown as a one-time settlement, yet the raw StageKey, possibly null,
        // is still what releaseStage receives.
        StageText = string.IsNullOrWhiteSpace(entry.StageKey) ? "一次性结算" : entry.StageKey;
        AmountText = $"{entry.Amount:0.00} {entry.Currency}";
        StatusText = EngagementDisplay.EntryStatus(entry.Status);
        // A stage can be released only while its entry is Pending.
        CanRelease = canRelease && entry.Status == "Pending";
        ReleaseCommand = new AsyncRelayCommand(() => releaseStage(assignmentId, entry.StageKey), () => CanRelease);
    }

    public string StageText { get; }
    public string AmountText { get; }
    public string StatusText { get; }
    public bool CanRelease { get; }
    public AsyncRelayCommand ReleaseCommand { get; }
}

internal static class EngagementDisplay
{
    public static string AssignmentStatus(string status) => status switch
    {
        "Applied" => "待挑选",
        "Claimed" => "进行中",
        "Submitted" => "已提交",
        "PreChecked" => "已预检",
        "Accepted" => "已验收",
        "Rejected" => "未选中",
        "Withdrawn" => "已撤回",
        "Cancelled" => "已取消",
        "Expired" => "已超时",
        "Disputed" => "争议中",
        _ => status,
    };

    public static string EntryStatus(string status) => status switch
    {
        "Pending" => "待触发",
        "Earned" => "已达成",
        "Settled" => "已结算",
        "Void" => "已作废",
        _ => status,
    };

    /// <summary>
    /// A null policy or an unrecognised mode both show the no-reward label.
    /// </summary>
    public static string RewardMode(RewardPolicyDto? policy) => policy?.Mode switch
    {
        "Staged" => "分阶段奖励",
        "PerUnit" => "按件计价",
        "PerPerson" => "按人计酬",
        "Fixed" => "固定奖励",
        _ => "无奖励",
    };

    /// <summary>
    /// Contest mode shows capacity and participant count; otherwise a known OpenSlots shows
    /// remaining of total, e.g. OpenSlots 2 with SlotCapacity 5 gives "剩余 2 个名额 · 共 5 个"; with no
    /// OpenSlots the slots are shown as unlimited. A missing capacity counts as 1, and a null task
    /// gives an empty string.
    /// </summary>
    public static string Slot(TaskResponse? task)
    {
        if (task is null) return string.Empty;
        var claim = task.ClaimPolicy;
        var filled = task.FilledSlots;
        if (string.Equals(claim?.Mode, "Contest", StringComparison.OrdinalIgnoreCase)) return $"比稿定标 {claim?.SlotCapacity ?? 1} 名 · 已有 {filled} 人参与";
        if (task.OpenSlots is not null) return $"剩余 {task.OpenSlots} 个名额 · 共 {claim?.SlotCapacity ?? 1} 个";
        return $"名额不限 · 已接 {filled}";
    }
}
