/*
 * Records that carry a task draft through validation and publishing: a draft, its validation
 * result with hash, issues, risk flags and escrow amount, and a publish request that returns the
 * draft with that hash and a confirmation flag, answered by a decision and an optional task.
 */
namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Omitted values fall back to a generic task type, an empty JSON object for requirements, CNY and
/// the Asia/Shanghai time zone.
/// </summary>
public sealed record TaskDraftRequest(
    string Title,
    string Description,
    string TaskTypeKey = "generic",
    Guid? TaskTemplateVersionId = null,
    string RequirementsJson = "{}",
    string? DeliverySpecJson = null,
    decimal? RewardAmount = null,
    string RewardCurrency = "CNY",
    ClaimPolicyDto? ClaimPolicy = null,
    RewardPolicyDto? RewardPolicy = null,
    bool RequestHumanReview = false,
    string TimeZoneId = "Asia/Shanghai");

public sealed record DraftValidationIssue(string Field, string Message);

public sealed record TaskDraftValidationResponse(
    bool IsValid,
    TaskDraftRequest Draft,
    string DraftHash,
    IReadOnlyList<DraftValidationIssue> Issues,
    IReadOnlyList<string> RiskFlags,
    bool RequiresHumanReview,
    decimal EscrowAmount,
    string PolicyVersion = "desktop-demo-1");

/// <summary>
/// UserConfirmed is false unless the caller sets it.
/// </summary>
public sealed record PublishTaskDraftRequest(
    TaskDraftRequest Draft,
    string DraftHash,
    bool UserConfirmed = false);

/// <summary>
/// Task is nullable, so a decision can arrive without a task.
/// </summary>
public sealed record PublishTaskDraftResponse(
    string Decision,
    TaskResponse? Task);
