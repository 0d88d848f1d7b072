/*
 * Carries the outcome of analysing one conversation turn: whether to offer a task, the detected
 * intent, a suggested title and description, the inference route, and optional usage, follow-up,
 * extraction and search data. Only the first seven positional values are required; every later one
 * defaults to null or false. BusinessMemoryCandidates is set separately through an initializer and
 * is left out of serialized JSON.
 */
namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Record equality compares members by value, but the list and dictionary members compare by
/// reference, so two responses with equal contents in separate lists are not equal.
/// </summary>
public sealed record ConversationAnalysisResponse(
    bool ShouldOfferTask,
    string Intent,
    string SuggestedTitle,
    string SuggestedDescription,
    string Explanation,
    string InferenceRoute,
    bool DemoRuleBased,
    string? Provider = null,
    string? Model = null,
    int? InputTokens = null,
    int? OutputTokens = null,
    long? LatencyMs = null,
    string? Reply = null,
    string? ConversationId = null,
    bool CanAutoPublish = false,
    bool NeedsHumanReview = false,
    IReadOnlyList<string>? RiskFlags = null,
    IReadOnlyList<string>? MissingFields = null,
    string? FollowUpQuestion = null,
    IReadOnlyList<string>? FollowUpOptions = null,
    string? RewardScope = null,
    string? TaskTypeKey = null,
    string? Modality = null,
    IReadOnlyDictionary<string, System.Text.Json.JsonElement>? ExtractedFields = null,
    string? DeliverySpecJson = null,
    IReadOnlyList<InteractionStep>? InteractionSteps = null,
    IReadOnlyList<SupplierSearchCondition>? SearchConditions = null,
    /// <summary>
    /// LLM 追问时回传的工具候选名（可选）。
    /// </summary>
    string? ToolName = null,
    /// <summary>推荐金额（可选）。</summary>
    decimal? SuggestedRewardAmount = null,
    /// <summary>跨轮意图漂移：true=本轮切题、false=同题、null=无显式判断。</summary>
    bool? TopicChanged = null,
    /// <summary>
    /// 本轮意图识别的置信度（0~1）。
    /// </summary>
    decimal? IntentConfidence = null)
{
    /// <summary>统一业务记忆写入候选，不序列化到响应 JSON。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<BusinessMemoryCandidate>? BusinessMemoryCandidates { get; init; }
}
