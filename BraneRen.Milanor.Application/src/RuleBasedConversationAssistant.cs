/*
 * Classifies a chat message with fixed keyword rules rather than a model, returning a reply and,
 * when it looks like a request for help, a suggested task. The message is trimmed, the route
 * normalized and the signal list scanned first. Then a capability question wins, a short or
 * signal-free message stays plain conversation, and anything else becomes a task recruitment whose
 * title and description come from the text. The async method only wraps the synchronous result.
 */
using System.Text.Json;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public sealed class RuleBasedConversationAssistant : IConversationAssistant
{
    private static readonly string[] TaskSignals =
    [
        "找人", "帮我", "帮忙", "需要有人", "招募", "招聘", "代办",
        "外包", "协助", "整理", "翻译", "设计", "开发", "剪辑", "跑腿", "维修"
    ];

    public Task<ConversationAnalysisResponse> AnalyzeAsync(ConversationAnalysisRequest request, CancellationToken cancellationToken)
        => Task.FromResult(Analyze(request));

    public ConversationAnalysisResponse Analyze(ConversationAnalysisRequest request)
    {
        var message = request.Message?.Trim() ?? string.Empty;
        // Anything other than server, ignoring case and including null, falls back to local.
        var route = string.Equals(request.InferenceRoute, "server", StringComparison.OrdinalIgnoreCase) ? "server" : "local";
        // Signals are matched as plain substrings and kept in list order, which is the order the
        // explanation later shows them in.
        var signals = TaskSignals
            .Where(signal => message.Contains(signal, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Runs before the length and signal test because a phrase such as 你能帮我做什么 contains the
        // signal 帮我; checked later, it would fall into the short-message branch instead of getting
        // the help reply.
        if (IsCapabilityQuestion(message))
        {
            return new ConversationAnalysisResponse(
                ShouldOfferTask: false,
                Intent: "conversation",
                SuggestedTitle: null,
                SuggestedDescription: null,
                Explanation: "共工可以帮你整理并发布任务、匹配和接取任务、查看任务详情与进度，并协助推进交付和验收。",
                InferenceRoute: route,
                DemoRuleBased: true,
                Reply: "我可以帮你整理并发布任务，也可以帮你找合适的任务、查看进度、推进交付和验收。你想发布任务，还是想找一个任务来做？");
        }

        // Length counts UTF-16 characters, so a seven-character message stays conversation even if
        // it holds a signal.
        if (message.Length < 8 || signals.Length == 0)
        {
            return new ConversationAnalysisResponse(
                ShouldOfferTask: false,
                Intent: "conversation",
                SuggestedTitle: null,
                SuggestedDescription: null,
                Explanation: "当前内容还没有明显的可交付协作事项，继续对话即可。",
                InferenceRoute: route,
                DemoRuleBased: true,
                Reply: "我暂时没理解你想做什么。你可以说：帮我发布任务、帮我找任务、查看我的任务，或者直接描述想完成的事情。");
        }

        // Only the title is cut, to the first 36 characters plus an ellipsis; the description
        // keeps the full trimmed message.
        var normalized = message.Length > 36 ? message[..36] + "…" : message;
        return new ConversationAnalysisResponse(
            ShouldOfferTask: true,
            Intent: "task_recruitment",
            SuggestedTitle: "协助完成：" + normalized,
            SuggestedDescription: message,
            Explanation: $"识别到“{string.Join("、", signals)}”等协作信号，可以把这段需求发布成任务，交给其他人协助完成。",
            InferenceRoute: route,
            DemoRuleBased: true,
            Reply: "我理解你想找人协助完成这件事。可以先确认交付结果和截止时间，再决定是否发布任务。");
    }

    private static bool IsCapabilityQuestion(string message) =>
        message.Contains("你能帮我做什么", StringComparison.OrdinalIgnoreCase)
        || message.Contains("你能做什么", StringComparison.OrdinalIgnoreCase)
        || message.Contains("能做什么事情", StringComparison.OrdinalIgnoreCase)
        || message.Contains("能做哪些事情", StringComparison.OrdinalIgnoreCase)
        || message.Contains("有哪些功能", StringComparison.OrdinalIgnoreCase)
        || message.Contains("可以提供什么帮助", StringComparison.OrdinalIgnoreCase);
}
