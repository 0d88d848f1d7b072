/*
 * Holds one supplier's claim on a task, with its status, order, timestamps, quantity and reward.
 */
namespace BraneRen.Milanor.Domain;

/// <summary>一次任务接单、执行与验收之间的不可变过程值。</summary>
public sealed record TaskAssignment(
    Guid Id,
    string SupplierId,
    AssignmentStatus Status,
    int Sequence,
    DateTimeOffset CreatedAt,
    DateTimeOffset? RespondedAt = null,
    DateTimeOffset? SubmittedAt = null,
    DateTimeOffset? AcceptedAt = null,
    DateTimeOffset? ClosedAt = null,
    decimal? Quantity = null,
    decimal? RewardAmount = null,
    string? Note = null,
    string? OutcomeReason = null,
    IReadOnlyList<AssignmentRewardEntry>? RewardEntries = null)
{
    /// <summary>
    /// A null RewardEntries reads as an empty list.
    /// </summary>
    public IReadOnlyList<AssignmentRewardEntry> Entries => RewardEntries ?? Array.Empty<AssignmentRewardEntry>();

    /// <summary>
    /// Claimed, accepted, submitted, pre-checked, disputed and engagement-confirmed count as
    /// active; every other status counts as inactive.
    /// </summary>
    public bool IsActive => Status is AssignmentStatus.Claimed or AssignmentStatus.Accepted
        or AssignmentStatus.Submitted or AssignmentStatus.PreChecked or AssignmentStatus.Disputed
        or AssignmentStatus.EngagementConfirmed;
}
