/*
 * Declares the balance contract for one actor: reading a snapshot and the withdrawal rules,
 * topping up, paging transactions with an optional kind filter, debiting and crediting with an
 * optional task link, reading the escrow amount held for a task, and requesting, listing and
 * reviewing withdrawals. Every member is asynchronous and takes a cancellation token.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface IBalanceService
{
    Task<BalanceSnapshotRecord> GetAsync(string actorId, CancellationToken cancellationToken);
    Task<WithdrawalRulesResponse> GetWithdrawalRulesAsync(string actorId, CancellationToken cancellationToken);
    Task<BalanceSnapshotRecord> TopUpAsync(string actorId, decimal amount, string? note, CancellationToken cancellationToken);
    Task<BalanceTransactionPageRecord> ListTransactionsAsync(
        string actorId,
        string? kind,
        int page,
        int pageSize,
        CancellationToken cancellationToken);
    Task DebitAsync(string actorId, decimal amount, string kind, Guid? taskId, string? note, CancellationToken cancellationToken);
    Task<decimal> GetEscrowBalanceAsync(Guid taskId, CancellationToken cancellationToken);
    Task CreditAsync(string actorId, decimal amount, string kind, Guid? taskId, string? note, CancellationToken cancellationToken);
    /// <summary>
    /// expectedPolicyRevision defaults to null and comes after the token, so callers may leave it
    /// out.
    /// </summary>
    Task<WithdrawalRecord> RequestWithdrawalAsync(
        string actorId,
        decimal amount,
        string? accountNote,
        CancellationToken cancellationToken,
        long? expectedPolicyRevision = null);
    Task<IReadOnlyList<WithdrawalRecord>> ListWithdrawalsAsync(string actorId, CancellationToken cancellationToken);
    Task<WithdrawalRecord> ReviewAsync(Guid withdrawalId, bool approve, string reviewerId, string? note, CancellationToken cancellationToken);
}
