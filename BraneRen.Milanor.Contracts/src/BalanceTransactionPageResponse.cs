/*
 * Immutable record holding one page of transaction items, plus Total, Page and PageSize.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record BalanceTransactionPageResponse(
    IReadOnlyList<BalanceTransactionResponse> Items,
    int Total,
    int Page,
    int PageSize);
