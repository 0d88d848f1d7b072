/*
 * Defines the task, claim, repeat, assignment, reward, dispute and platform event enumerations for
 * the domain, each with explicit integer values.
 */
namespace BraneRen.Milanor.Domain;

public enum MilanorTaskStatus
{
    Published = 1,
    Clarifying = 2,
    VersionConfirmed = 3,
    InProgress = 4,
    /// <summary>
    /// Values jump from 4 to 7, so 5 and 6 are undefined and converted integers cannot be assumed
    /// to fall within named members.
    /// </summary>
    Completed = 7,
    Disputed = 8,
    Closed = 9,
    PendingReview = 10,
    Cancelled = 11
}

public enum ClaimMode
{
    FirstCome = 1,
    Apply = 2,
    Assigned = 3,
    Contest = 4
}

public enum RepeatPolicy
{
    Once = 1,
    PerPersonOnce = 2
}

/// <summary>
/// No member is 0, so default(AssignmentStatus) holds an unnamed value.
/// </summary>
public enum AssignmentStatus
{
    Applied = 1,
    Rejected = 2,
    Withdrawn = 3,
    Claimed = 4,
    Submitted = 5,
    PreChecked = 6,
    Accepted = 7,
    Disputed = 8,
    Cancelled = 9,
    Expired = 10,
    EngagementConfirmed = 11
}

public enum RewardMode
{
    /// <summary>
    /// None is 0, so an unset or default RewardMode reads as None.
    /// </summary>
    None = 0,
    Fixed = 1,
    PerPerson = 2,
    PerUnit = 3,
    Staged = 4
}

public enum RewardEntryStatus
{
    Pending = 1,
    Earned = 2,
    Settled = 3,
    Void = 4
}

public enum MilanorRewardStatus
{
    None = 0,
    Declared = 1,
    ReadyForSettlement = 2,
    Settled = 3,
    Cancelled = 4
}

public enum RewardStageTrigger
{
    DeliveryAccepted = 1,
    Manual = 2
}

public enum DisputeStatus
{
    Open = 1,
    Resolved = 2
}

public enum PlatformRewardEventType
{
    PublishTask = 1,
    ClaimTask = 2,
    CompleteTask = 3
}
