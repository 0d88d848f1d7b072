/*
 * Chooses which business flow a chat message goes to. It asks the conversation assistant to
 * classify the message against the tools the caller may use, then keeps the proposed tool only if
 * the model is confident enough and the tool is on that list. The chosen tool is mapped to a
 * coarse route; any rejection falls back to plain conversation.
 */
namespace BraneRen.Milanor.Application;

using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

public sealed class AssistantIntentRouter : IAssistantIntentRouter
{
    private readonly IConversationAssistant assistant;
    private readonly IAssistantToolCatalogService? toolCatalog;

    public AssistantIntentRouter(IConversationAssistant assistant, IAssistantToolCatalogService? toolCatalog = null)
    {
        this.assistant = assistant;
        this.toolCatalog = toolCatalog;
    }

    public async Task<AssistantIntentResponse> RouteAsync(AssistantIntentRequest request, CancellationToken cancellationToken, OperationContext? context = null)
    {
        if (string.IsNullOrWhiteSpace(request.Message))
        {
            throw new DomainValidationException("请输入内容后再发送。");
        }

        // A blank mode becomes "auto"; anything else is trimmed and lower-cased, so " Supplier "
        // reaches the prompt as "supplier".
        var currentMode = string.IsNullOrWhiteSpace(request.CurrentMode) ? "auto" : request.CurrentMode.Trim().ToLowerInvariant();
        // The list is filtered per actor only when both a context and a catalog service are
        // present; otherwise every catalog tool is offered and later accepted.
        var availableTools = context is not null && toolCatalog is not null
            ? await toolCatalog.GetAvailableAsync(context, cancellationToken)
            : AssistantToolCatalog.All;
        // The $$ raw string makes single braces literal and {{ }} the interpolation holes; a task
        // id is written in the hyphenated "D" form.
        var prompt = $$"""
        当前会话模式：{{currentMode}}
        当前正在讨论的任务编号：{{request.CurrentTaskId?.ToString("D") ?? "无"}}
        用户消息：{{request.Message.Trim()}}

        请判断这条消息下一步应该进入哪一种共工业务流程。用户明确提出的新意图优先于当前会话模式。
        用户仍在讨论、修改、取消当前任务时，可以把上述编号放入 extractedFields.taskId；切换到发布新任务、找活或查看列表时不要沿用当前任务编号。
        当前用户可用的业务工具目录如下，请只从这个目录理解和选择下一步：
        {{AssistantToolCatalog.BuildPrompt(availableTools)}}
        """;
        var analysis = await assistant.AnalyzeAsync(
            new ConversationAnalysisRequest(prompt, request.InferenceRoute, request.ConversationId, request.History, Purpose: "intent_routing"),
            cancellationToken);
        var intent = analysis.Intent?.Trim().ToLowerInvariant() ?? "conversation";
        // When the model names no tool, the intent is mapped instead, e.g. "supplier_discovery"
        // becomes "find_tasks"; an unknown intent gives null, which matches no tool.
        var proposedTool = string.IsNullOrWhiteSpace(analysis.ToolName) ? AssistantToolCatalog.ResolveForIntent(intent) : analysis.ToolName.Trim();
        // Confidence below 0.5 discards the pick, but a null confidence does not. A tool missing
        // from the caller's list, even one the model named, also yields conversation.
        var selectedTool = analysis.IntentConfidence is < 0.5m
            ? null
            : availableTools.FirstOrDefault(tool => string.Equals(tool.Name, proposedTool, StringComparison.OrdinalIgnoreCase));
        return new AssistantIntentResponse(
            selectedTool is null ? "conversation" : RouteForTool(selectedTool.Name),
            selectedTool is null ? "conversation" : intent,
            !analysis.DemoRuleBased,
            analysis.Provider,
            analysis.Model,
            analysis.LatencyMs,
            selectedTool?.Name,
            analysis.Reply,
            analysis.ExtractedFields);
    }

    /// <summary>
    /// Names are matched exactly, which works because they come from catalog entries; tools not
    /// listed here, such as "view_task_detail", route to "tool".
    /// </summary>
    private static string RouteForTool(string toolName) => toolName switch
    {
        "draft_task" or "publish_task" => "requester",
        "find_tasks" or "claim_task" or "apply_task" or "search_tasks" or "view_available_tasks" or "view_candidate_task" => "supplier",
        "view_my_tasks" => "tasks",
        _ => "tool"
    };
}
