namespace BraneRen.Milanor.Application;

/// <summary>
/// 业务推理进入外部语言模型前的准入门禁的一次性租约。
/// 它与已通过的请求管线接入点同生命周期：配额/并发外壳必须先使用既有所有者
/// 建好它，并把它传给编排器；任何在调用语言模型之前的拒绝都释放所持有的准入。
/// ExpiresAt 是整个推理流程的截止时刻，也从这里约束语言模型的外发请求，
/// 使一次计费调用的截止时刻与该所有者的截止时刻一致。
/// OnDispatch 在此次精确的语言模型调用刚被放行之后、网络 I/O 开始之前触发，
/// 用以在获得语言模型许可后再消费一次日配额，从而把外部计费绑定在真实调用上。
/// </summary>
public sealed record BusinessInferenceAdmission(
    int OutputLimit,
    DateTimeOffset ExpiresAt,
    BraneRen.Milanor.Contracts.ConversationAnalysisResponse? PreviousResult = null,
    DateTimeOffset? DispatchBefore = null,
    Action? OnDispatch = null,
    Action<int?, int?, long>? ObserveUsage = null);
