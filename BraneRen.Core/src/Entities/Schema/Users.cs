/*
 * Entity class for a user row, holding scalar columns plus navigation properties for related
 * billing, usage, session, referral and identity records. ReferredBy links to another user, and
 * ReferredByNavigation and InverseReferredByNavigation are the two ends of that self-reference.
 * Each collection navigation starts as an empty List, so code can add related rows to a newly
 * created user without a null check.
 */
using System;
using System.Collections.Generic;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 用户表
/// </summary>
public class Users
{
    /// <summary>
    /// 用户唯一标识
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 公司名称（计费账号归属）
    /// </summary>
    public string CompanyName { get; set; } = null!;

    /// <summary>
    /// 角色：customer/admin
    /// </summary>
    public string Role { get; set; } = null!;

    /// <summary>
    /// 状态：active/suspended
    /// </summary>
    public string Status { get; set; } = null!;

    /// <summary>
    /// 推荐码（唯一，生成后不可变）
    /// </summary>
    public string? ReferralCode { get; set; }

    /// <summary>
    /// 推荐人用户 ID（自引用）
    /// </summary>
    public Guid? ReferredBy { get; set; }

    /// <summary>
    /// 最后登录时间
    /// </summary>
    public DateTime? LastLoginAt { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// The referrer side of the self-reference; it is expected to hold the user whose Id equals
    /// ReferredBy.
    /// </summary>
    public virtual Users? ReferredByNavigation { get; set; }

    public virtual ICollection<Authorizations> Authorizations { get; set; } = new List<Authorizations>();

    public virtual ICollection<BillingBalanceSnapshots> BillingBalanceSnapshots { get; set; } = new List<BillingBalanceSnapshots>();

    public virtual ICollection<BillingBalances> BillingBalances { get; set; } = new List<BillingBalances>();

    public virtual ICollection<BillingHolds> BillingHolds { get; set; } = new List<BillingHolds>();

    public virtual ICollection<BillingTransactions> BillingTransactions { get; set; } = new List<BillingTransactions>();

    public virtual ICollection<EventIngestCursors> EventIngestCursors { get; set; } = new List<EventIngestCursors>();

    /// <summary>
    /// The users whose ReferredBy points at this user, that is, the users this user referred.
    /// </summary>
    public virtual ICollection<Users> InverseReferredByNavigation { get; set; } = new List<Users>();

    public virtual ICollection<LlmRequests> LlmRequests { get; set; } = new List<LlmRequests>();

    public virtual ICollection<PaymentOrders> PaymentOrders { get; set; } = new List<PaymentOrders>();

    public virtual ICollection<ProductEvents> ProductEvents { get; set; } = new List<ProductEvents>();

    /// <summary>
    /// Earnings rows in which this user is the referred user. ReferralEarnings links to users in
    /// two roles, so it needs two separate collections of the same type.
    /// </summary>
    public virtual ICollection<ReferralEarnings> ReferralEarningsReferredUser { get; set; } = new List<ReferralEarnings>();

    /// <summary>
    /// Earnings rows in which this user is the referrer, kept apart from the referred-user
    /// collection above.
    /// </summary>
    public virtual ICollection<ReferralEarnings> ReferralEarningsReferrerUser { get; set; } = new List<ReferralEarnings>();

    public virtual ICollection<ReferralWithdrawals> ReferralWithdrawals { get; set; } = new List<ReferralWithdrawals>();

    public virtual ICollection<Sessions> Sessions { get; set; } = new List<Sessions>();

    public virtual ICollection<ToolInvocations> ToolInvocations { get; set; } = new List<ToolInvocations>();

    public virtual ICollection<UsageCounters> UsageCounters { get; set; } = new List<UsageCounters>();

    public virtual ICollection<UsageDailyRollup> UsageDailyRollup { get; set; } = new List<UsageDailyRollup>();

    public virtual ICollection<UserActivityDaily> UserActivityDaily { get; set; } = new List<UserActivityDaily>();

    public virtual ICollection<UserIdentities> UserIdentities { get; set; } = new List<UserIdentities>();
}
