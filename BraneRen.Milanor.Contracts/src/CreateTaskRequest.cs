/*
 * Immutable request record holding the requester, title, description and optional reward, template
 * and policy settings for a new task.
 */
namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Omitted arguments give currency CNY, AutoPublish and RequirePlatformReview false, and null for
/// the rest.
/// </summary>
public sealed record CreateTaskRequest(
    string RequesterId,
    string Title,
    string Description,
    decimal? RewardAmount = null,
    string RewardCurrency = "CNY",
    bool AutoPublish = false,
    string? TaskTypeKey = null,
    Guid? TaskTemplateVersionId = null,
    string? RequirementsJson = null,
    string? DeliverySpecJson = null,
    ClaimPolicyDto? ClaimPolicy = null,
    RewardPolicyDto? RewardPolicy = null,
    bool RequirePlatformReview = false);
