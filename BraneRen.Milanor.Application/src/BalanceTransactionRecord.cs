/*
 * Immutable records carrying balance transactions and one page of them, together with the total
 * count and paging values.
 */
namespace BraneRen.Milanor.Application;

using BraneRen.Milanor.Domain;

public sealed record BalanceTransactionRecord(
    Guid Id,
    decimal Amount,
    string Kind,
    Guid? TaskId,
    Guid? WithdrawalId,
    string Note,
    DateTimeOffset CreatedAt);

public sealed record BalanceTransactionPageRecord(
    IReadOnlyList<BalanceTransactionRecord> Items,
    int Total,
    int Page,
    int PageSize);
