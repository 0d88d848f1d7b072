using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 支付订单表
/// </summary>
public class PaymentOrders
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 商户单号
    /// </summary>
    public string OrderNo { get; set; } = null!;

    /// <summary>
    /// 支付渠道 (Stripe/Wechat/Alipay)
    /// </summary>
    public string Channel { get; set; } = null!;

    /// <summary>
    /// 渠道单号
    /// </summary>
    public string? ChannelOrderNo { get; set; }

    /// <summary>
    /// 用户ID
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 订单金额(人民币)
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// 订单标题
    /// </summary>
    public string? Subject { get; set; }

    /// <summary>
    /// 退款金额
    /// </summary>
    public decimal? RefundAmount { get; set; }

    /// <summary>
    /// 退款原因
    /// </summary>
    public string? RefundReason { get; set; }

    /// <summary>
    /// 退回换算产生的交易记录(JSON)
    /// </summary>
    public string? RefundOperationsJson { get; set; }

    /// <summary>
    /// 状态 (Pending/Paid/Failed/Cancelled)
    /// </summary>
    public string Status { get; set; } = null!;

    /// <summary>
    /// 支付完成时间
    /// </summary>
    public DateTime? PaidAt { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Paying user. Amount and RefundAmount are both in CNY. RefundOperationsJson holds the ledger
    /// entries created when a refund is converted back into balance units.
    /// </summary>
    public virtual Users User { get; set; } = null!;
}
