/*
 * Immutable record pairing an actor's decimal balance with its transaction list.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record BalanceResponse(
    string ActorId,
    decimal Balance,
    IReadOnlyList<BalanceTransactionResponse> Transactions);
