using System;
using System.Collections.Generic;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// LLM请求记录表
/// </summary>
public class LlmRequests
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 用户ID
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 许可证
    /// </summary>
    public string LicenseKey { get; set; } = null!;

    /// <summary>
    /// 请求ID (用于追踪)
    /// </summary>
    public string? RequestId { get; set; }

    /// <summary>
    /// 模型名称
    /// </summary>
    public string ModelName { get; set; } = null!;

    /// <summary>
    /// 模型提供商
    /// </summary>
    public string ModelProvider { get; set; } = null!;

    /// <summary>
    /// 输入Token
    /// </summary>
    public long InputTokens { get; set; }

    /// <summary>
    /// 输出Token
    /// </summary>
    public long OutputTokens { get; set; }

    /// <summary>
    /// 总Token
    /// </summary>
    public long TotalTokens { get; set; }

    /// <summary>
    /// 合计折合费用金额(总额 = CnyPaidByBalance + CnyPaidByToken)
    /// </summary>
    public decimal CostCny { get; set; }

    /// <summary>
    /// 操作类型
    /// </summary>
    public int OperationType { get; set; }

    /// <summary>
    /// 是否从缓存读取
    /// </summary>
    public bool IsCached { get; set; }

    /// <summary>
    /// 请求时间戳
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// 客户端IP
    /// </summary>
    public string? ClientIp { get; set; }

    /// <summary>
    /// 客户端UserAgent
    /// </summary>
    public string? UserAgent { get; set; }

    /// <summary>
    /// 接口请求最终状态: 0=SUCCESS, 1=PARTIAL_SUCCESS, 2=PROVIDER_ERROR, 3=CANCELED, 4=TIMEOUT, 5=REJECTED, 6=GUARD_FAILED
    /// </summary>
    public short Status { get; set; }

    /// <summary>
    /// 错误阶段: BEFORE_HOLD / GUARD / QUOTE / HOLD / PROVIDER / SETTLE / RELEASE / AFTER_COMPLETE(成功时 NULL)
    /// </summary>
    public string? ErrorStage { get; set; }

    /// <summary>
    /// 上游/封套错误码(HTTP 或 SSE error.code,成功时 NULL)
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// 错误摘要
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// HTTP 最终状态码(非 HTTP 路径为 NULL)
    /// </summary>
    public int? HttpStatus { get; set; }

    /// <summary>
    /// 请求端到端耗时 ms
    /// </summary>
    public int? LatencyMs { get; set; }

    /// <summary>
    /// 是否流式请求
    /// </summary>
    public bool IsStream { get; set; }

    /// <summary>
    /// 以 CNY 单位余额支付的金额
    /// </summary>
    public decimal CnyPaidByBalance { get; set; }

    /// <summary>
    /// 以模型专属 token 单位余额支付的金额(折算人民币)
    /// </summary>
    public decimal CnyPaidByToken { get; set; }

    /// <summary>
    /// 结算状态
    /// </summary>
    public string SettleStatus { get; set; } = null!;

    /// <summary>
    /// 应收金额
    /// </summary>
    public decimal ReceivableCny { get; set; }

    /// <summary>
    /// 挂账金额 = CostCny - ReceivableCny
    /// </summary>
    public decimal UnbilledCny { get; set; }

    /// <summary>
    /// 归因分成决策快照(JSON)
    /// </summary>
    public string? ReferralDecisionJson { get; set; }

    /// <summary>
    /// 关联的提示词ID
    /// </summary>
    public int? BusinessPromptId { get; set; }

    /// <summary>
    /// 系统提示词版本ID
    /// </summary>
    public int? SystemPromptVersionId { get; set; }

    /// <summary>
    /// 调用方客户端类型;无法确认填 unknown
    /// </summary>
    public string? ClientType { get; set; }

    /// <summary>
    /// 所属业务模块
    /// </summary>
    public string? BusinessModuleId { get; set; }

    /// <summary>
    /// 首包耗时 ms
    /// </summary>
    public int? FirstTokenMs { get; set; }

    /// <summary>
    /// Module the request ran under. It is null when BusinessModuleId is not set.
    /// </summary>
    public virtual BusinessModules? BusinessModule { get; set; }

    /// <summary>
    /// Assembled prompt version recorded for this request. It stays the same when another version
    /// later becomes IsCurrent.
    /// </summary>
    public virtual BusinessPrompts? BusinessPrompt { get; set; }

    /// <summary>
    /// Referral earnings taken from this request. Example: CostCny 1.20 is paid 0.50 from balance
    /// and 0.70 from token. With ReceivableCny 1.00, UnbilledCny is 0.20. An earning at Rate 0.1 on
    /// SourceCny 1.00 gives EarnedCny 0.10.
    /// </summary>
    public virtual ICollection<ReferralEarnings> ReferralEarnings { get; set; } = new List<ReferralEarnings>();

    /// <summary>
    /// Single layer version used as the system prompt, held apart from the assembled
    /// BusinessPrompt.
    /// </summary>
    public virtual PromptLayerVersions? SystemPromptVersion { get; set; }

    /// <summary>
    /// Required owner. UserId is never null here, unlike the event tables.
    /// </summary>
    public virtual Users User { get; set; } = null!;
}
