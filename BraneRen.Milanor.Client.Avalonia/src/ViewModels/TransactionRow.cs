/*
 * Formats a balance transaction as a list row: local time, kind label and a signed CNY amount,
 * e.g. 12.5 as "+12.50".
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed record TransactionRow(BalanceTransactionResponse Item)
{
    public string Summary => $"{Item.CreatedAt.ToLocalTime():yyyy/MM/dd HH:mm} · {WalletDisplay.Kind(Item.Kind)} · {Item.Amount:+0.00;-0.00;0.00} CNY";
    public string Note => Item.Note ?? string.Empty;
}
