/*
 * Defines an immutable record holding one supplier assignment's status, sequence, lifecycle
 * timestamps, amounts and reward entries; the last four parameters have defaults, such as
 * TaskVersionNumber 1, so callers may omit them.
 */
using System;
using System.Collections.Generic;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Record equality compares each member by value, but RewardEntries is compared by list reference,
/// not by its contents.
/// </summary>
public sealed record AssignmentResponse(
    Guid Id,
    string SupplierId,
    string Status,
    int Sequence,
    DateTimeOffset CreatedAt,
    DateTimeOffset? RespondedAt,
    DateTimeOffset? SubmittedAt,
    DateTimeOffset? AcceptedAt,
    DateTimeOffset? ClosedAt,
    decimal? Quantity,
    decimal? RewardAmount,
    string? Note,
    string? OutcomeReason,
    IReadOnlyList<AssignmentRewardEntryResponse> RewardEntries,
    int TaskVersionNumber = 1,
    int? AcceptedSubmissionNumber = null,
    string? ReworkReason = null,
    DateTimeOffset? DueAt = null);
