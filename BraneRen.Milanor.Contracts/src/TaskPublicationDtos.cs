/*
 * Immutable records carry the input for preparing a task for publication, the decision returned
 * with any follow-up question and options, and the settings that govern claiming a task.
 */
using System.Text.Json.Serialization;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Only RequesterId, Title and Description must be given; the rest default, such as CNY currency
/// and the "server" inference route.
/// </summary>
public sealed record PrepareTaskRequest(
    string RequesterId,
    string Title,
    string Description,
    decimal? RewardAmount = null,
    string RewardCurrency = "CNY",
    string InferenceRoute = "server",
    string? ConversationId = null,
    IReadOnlyList<ConversationTurn>? History = null,
    string? TaskTypeKey = null,
    Guid? TaskTemplateVersionId = null,
    string? RequirementsJson = null,
    string? DeliverySpecJson = null,
    Guid? IntakeRunId = null,
    bool RequireRequesterApproval = false);

public sealed record TaskPublicationResponse(
    string Decision,
    string Message,
    string? FollowUpQuestion,
    IReadOnlyList<string> FollowUpOptions,
    TaskResponse? Task,
    ConversationAnalysisResponse Analysis);

/// <summary>
/// Defaults give FirstCome mode, Once repeat, zero cooldown and timeout minutes, and no requester
/// approval.
/// </summary>
public sealed record ClaimPolicyDto(
    string Mode = "FirstCome",
    string Repeat = "Once",
    int? SlotCapacity = null,
    int? PerPersonLimit = null,
    int ClaimCooldownMinutes = 0,
    int? MaxActivePerPerson = null,
    int ClaimTimeoutMinutes = 0,
    DateTimeOffset? OpensAt = null,
    DateTimeOffset? ClosesAt = null,
    bool RequiresRequesterApproval = false);
