/*
 * Immutable record describing one task, with its assignments, versions, submissions, disputes and
 * events as read-only lists and nullable reward amount, currency and status.
 */
using System;
using System.Collections.Generic;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// The trailing parameters have defaults, so callers may omit them: task type "generic", "{}" for
/// requirements and delivery spec JSON, null template version, policies and open slots, zero filled
/// slots, and revision 1.
/// </summary>
public sealed record TaskResponse(
    Guid Id,
    string RequesterId,
    string Title,
    string Description,
    string Status,
    DateTimeOffset PublishedAt,
    IReadOnlyList<AssignmentResponse> Assignments,
    decimal? RewardAmount,
    string? RewardCurrency,
    string? RewardStatus,
    IReadOnlyList<TaskVersionResponse> Versions,
    IReadOnlyList<DeliverySubmissionResponse> Submissions,
    IReadOnlyList<DisputeResponse> Disputes,
    IReadOnlyList<TaskEventResponse> Events,
    string TaskTypeKey = "generic",
    Guid? TaskTemplateVersionId = null,
    string RequirementsJson = "{}",
    string DeliverySpecJson = "{}",
    ClaimPolicyDto? ClaimPolicy = null,
    RewardPolicyDto? RewardPolicy = null,
    int FilledSlots = 0,
    int? OpenSlots = null,
    int Revision = 1);
