namespace BraneRen.Milanor.Contracts;

/// <summary>儲值入帳請求。</summary>
public sealed record TopUpRequest(decimal Amount, string? Note = null);
