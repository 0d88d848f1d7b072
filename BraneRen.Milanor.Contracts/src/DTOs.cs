/*
 * Immutable records define the data exchanged for withdrawal requests and their review, an actor's
 * operations access and single permission grants, and outbox entries with processing attempts and
 * last error. Only the withdrawal request carries a serialization attribute.
 */
using System;
using System.Text.Json.Serialization;

namespace BraneRen.Milanor.Contracts;

public sealed record WithdrawalResponse(
    Guid Id,
    string ActorId,
    decimal Amount,
    string Status,
    string AccountNote,
    DateTimeOffset RequestedAt,
    DateTimeOffset? ReviewedAt,
    string ReviewerId,
    string ReviewNote);

/// <summary>
/// ExpectedPolicyRevision is left out of serialized JSON when null, so a request without it writes
/// only Amount and AccountNote.
/// </summary>
public sealed record WithdrawalRequest(
    decimal Amount,
    string AccountNote = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? ExpectedPolicyRevision = null);

public sealed record WithdrawalReviewRequest(bool Approve, string Note = null);

/// <summary>
/// CanManageWithdrawalRules is false when a caller omits it from the constructor.
/// </summary>
public sealed record OperationsAccessResponse(
    string ActorId,
    bool Granted,
    bool CanManageAccess,
    bool CanManageWithdrawalRules = false);

public sealed record ActorPermissionResponse(string ActorId, string Permission, bool Granted);

public sealed record OutboxResponse(
    Guid Id,
    string EventType,
    string AggregateType,
    Guid AggregateId,
    DateTimeOffset OccurredAt,
    DateTimeOffset? ProcessedAt,
    int Attempts,
    string LastError);
