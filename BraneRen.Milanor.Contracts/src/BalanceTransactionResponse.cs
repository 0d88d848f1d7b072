namespace BraneRen.Milanor.Contracts;

/// <summary>餘額增減一筆交易的回應表示。</summary>
public sealed record BalanceTransactionResponse(
    Guid Id,
    decimal Amount,
    string Kind,
    Guid? TaskId,
    string? Note,
    DateTimeOffset CreatedAt);
