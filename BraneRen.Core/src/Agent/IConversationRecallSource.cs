using BraneRen.Core.Entities;

namespace BraneRen.Core.Agent;

/// <summary>
/// 会话回读能力的抽象源。LocalSearchService.Recall 通过此接口迭代消息树，
/// 不再直接依赖 SessionTreeService/SessionTreeReader，使 Core.Agent 命名空间
/// 保持对 Storage 的零引用（铁律）。
///
/// 实现方按创建期绑定的 AgentSession 工作，不暴露任意会话读取能力；
/// 会话只读 View 的 Mutations 抛 InvalidOperationException（编程错误）。
/// </summary>
public interface IConversationRecallSource
{
    /// <summary>会话标识，用于 ReadOnlyConversationView.SessionId。</summary>
    string SessionId { get; }

    /// <summary>
    /// 回读消息与工具结果。messageId/turnId 为 null 时返回当前会话全树消息；
    /// 锚定时优先返回锚点所在分支的 ledger 资产与 dialog 原文消息，无法定位时返回空列表。
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> ReadAsync(string? messageId, string? turnId, CancellationToken ct);

    /// <summary>
    /// 是否为 L1 DAG 真源（决定召回的 Storage.Kind：false → WorkingSnapshot, true → AssetLedger）。
    /// 与 IAgentStorage.IsDagBacked 区分：后者描述存储后端形态，前者描述当前 L1 数据源。
    /// 现有跨会话查询 / 摘要 resume 等仍只走 SessionTreeService，本接口暂不承接。
    /// 默认 true（绝大多数真实存储场景为 DAG-backed）。
    /// </summary>
    bool IsCurrent => true;

    /// <summary>
    /// 按当前会话分支真源逐条枚举消息。
    /// 默认实现读取 ReadAsync(null, null) 的结果后逐条返回，每条之前检查取消。
    /// LocalSearchService.Recall 通过此接口构造按需求值、取消可传播的会话视图。
    /// </summary>
    async IAsyncEnumerable<ChatMessage> ScanAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The whole branch is read once before the first message is yielded, so cancelling
        // mid-scan stops yielding but never interrupts the read; null anchors mean the full tree.
        IReadOnlyList<ChatMessage> messages = await ReadAsync(null, null, ct).ConfigureAwait(false);
        foreach (ChatMessage message in messages)
        {
            // Messages are already in memory, so this check is the only point where cancellation
            // takes effect during the scan.
            ct.ThrowIfCancellationRequested();
            yield return message;
        }
    }
}
