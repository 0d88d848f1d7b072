/*
 * Wraps another conversation assistant so that supported purposes load the actor's business memory
 * first and may save newly learned facts afterwards.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

/// <summary>Request-scoped memory adapter.</summary>
public sealed class AssistantMemoryContext
{
    public string? ActorId { get; private set; }
    public string CurrentUserMessage { get; private set; }
    public UserBusinessMemoryResponse? Memory { get; internal set; }
    /// <summary>
    /// Clears Memory, so values loaded for an earlier binding cannot leak into the next message.
    /// </summary>
    public void Bind(string actorId, string currentUserMessage) { ActorId = actorId; CurrentUserMessage = currentUserMessage; Memory = null; }
    public static bool SupportsPurpose(string? purpose) => purpose is "intent_routing" or "conversation" or "task_intake" or "supplier_discovery" or "task_discussion" or "task_search";
}

/// <summary>
/// Loads the authenticated user's business memory for supported purposes and records newly learned
/// facts after a model reply is produced.
/// </summary>
public sealed class MemoryAwareConversationAssistant(IConversationAssistant inner, IUserBusinessMemoryService memories, AssistantMemoryContext context) : IConversationAssistant
{
    public async Task<ConversationAnalysisResponse> AnalyzeAsync(ConversationAnalysisRequest request, CancellationToken cancellationToken)
    {
        // With no bound actor or an unsupported purpose, the inner assistant runs without memory
        // being loaded or learned.
        if (string.IsNullOrWhiteSpace(context.ActorId) || !AssistantMemoryContext.SupportsPurpose(request.Purpose))
            return await inner.AnalyzeAsync(request, cancellationToken);
        var memory = await memories.GetAsync(context.ActorId, cancellationToken);
        // Memory is set before the inner call, so the inner assistant can read it through the
        // shared context.
        context.Memory = memory;
        var analysis = await inner.AnalyzeAsync(request, cancellationToken);
        // Saved common requirements are offered only on the first turn of task intake, meaning the
        // history is null or empty. At most three are listed.
        if (memory.Enabled && request.Purpose == "task_intake" && request.History is not { Count: > 0 })
        {
            var requirements = memory.Items
                .Where(item => item.Category == "common_requirement").Take(3)
                .Select(item => item.Content).ToArray();
            if (requirements.Length > 0)
                analysis = analysis with { Reply = analysis.Reply + "\n你保存的常用要求：" + string.Join("；", requirements) + "。如果本次也适用，请告诉我确认采用。" };
        }
        // Learning needs memory to be enabled, auto-learn to be on, a non-blank current message
        // and at least one candidate proposed by the model.
        if (!memory.Enabled || !memory.AutoLearn || string.IsNullOrWhiteSpace(context.CurrentUserMessage) || analysis.BusinessMemoryCandidates is not { Count: > 0 })
            return analysis;
        // Passes the revision that was read before the inner call, together with the user's own
        // message as the source text.
        var learned = await memories.LearnAsync(context.ActorId, analysis.BusinessMemoryCandidates, context.CurrentUserMessage, memory.Revision, cancellationToken);
        // Refreshes the context with the memory after learning, even when no items were added.
        context.Memory = learned.Memory;
        var added = learned.AddedItems;
        if (added.Count == 0) return analysis;
        var notice = "已记住业务信息：" + string.Join("；", added.Select(item => item.Content)) + "。可在设置中查看、修改或删除。";
        // The notice replaces a blank reply, or is appended on a new line otherwise.
        return analysis with { Reply = string.IsNullOrWhiteSpace(analysis.Reply) ? notice : analysis.Reply + "\n" + notice };
    }
}
