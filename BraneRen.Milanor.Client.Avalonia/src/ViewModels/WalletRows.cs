/*
 * Formats withdrawal records and wallet transaction kinds for display, converting times to local
 * time and mapping status and kind codes to Chinese labels. A null account or review note shows a
 * placeholder, and any unknown status or kind is shown unchanged.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed record WithdrawalRow(WithdrawalResponse Item)
{
    public string Summary => $"{Item.RequestedAt.ToLocalTime():yyyy/MM/dd HH:mm} · {Item.Amount:0.00} CNY · {WalletDisplay.Withdrawal(Item.Status)}";
    public string Detail => $"收款备注：{Item.AccountNote ?? "未填写"}；审核说明：{Item.ReviewNote ?? "暂无"}";
}

public static class WalletDisplay
{
    public static string Withdrawal(string status) => status switch { "Pending" => "待审核", "Paid" => "已登记线下打款", "Approved" => "已通过", "Rejected" => "已驳回", _ => status };

    /// <summary>
    /// Kind is lowercased before matching, so "TopUp" and "topup" get the same label; an unmatched
    /// kind is returned in its original casing.
    /// </summary>
    public static string Kind(string kind) => kind.ToLowerInvariant() switch
    {
        "topup" => "Demo 充值",
        "reward" or "task_reward" => "任务收入",
        "withdrawal" => "提现",
        "withdrawal_refund" => "提现退回",
        "platform_reward" => "平台奖励",
        "escrow" => "任务预算托管",
        "escrow_refund" => "任务预算退回",
        "settlement" => "任务结算",
        _ => kind,
    };
}
