/*
 * Immutable records carrying a withdrawal request with its optional review details, and an actor's
 * balance together with its transaction list.
 */
namespace BraneRen.Milanor.Application;

/// <summary>
/// The three review fields are nullable, while Status is a free string with no fixed set of values.
/// </summary>
public sealed record WithdrawalRecord(
    Guid Id,
    string ActorId,
    decimal Amount,
    string Status,
    string AccountNote,
    DateTimeOffset RequestedAt,
    DateTimeOffset? ReviewedAt,
    string? ReviewerId,
    string? ReviewNote);

public sealed record BalanceSnapshotRecord(
    string ActorId,
    decimal Balance,
    IReadOnlyList<BalanceTransactionRecord> Transactions);
