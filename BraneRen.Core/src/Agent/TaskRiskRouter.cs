/*
 * Scores free-form task text by keyword lists and length, then maps the score to an execution
 * route, returning the route, the score and the reason tags that fired.
 */
namespace BraneRen.Core.Agent;

/// <summary>
/// 规则优先的任务风险/复杂度路由器。
/// 不调用模型，保证低延迟和可测试性。
/// </summary>
public static class TaskRiskRouter
{
    private static readonly string[] SideEffectTerms =
    [
        "write", "edit", "修改", "删除", "remove", "deploy", "发布", "发送", "send",
        "支付", "install", "安装", "move", "rename", "提交"
    ];

    private static readonly string[] MultiStepTerms =
    [
        "implement", "实现", "refactor", "重构", "build", "构建", "test", "测试",
        "analyze", "分析", "research", "研究", "compare", "对比", "多个", "步骤"
    ];

    private static readonly string[] ApprovalTerms =
    [
        "production", "生产", "外部", "不可逆", "irreversible", "公开", "publish", "发布",
        "payment", "付款", "secret", "密钥"
    ];

    public static TaskRouteDecision Classify(string input)
    {
        var text = input?.Trim() ?? string.Empty;
        var lower = text.ToLowerInvariant();
        var reasons = new List<string>();
        var score = 0;

        // Each list is checked by ordinal substring match on the lowercased text, so a term inside
        // a longer word ("test" in "latest") counts, and each list adds its weight at most once.
        if (SideEffectTerms.Any(term => lower.Contains(term, StringComparison.Ordinal)))
        {
            score += 3;
            reasons.Add("side_effect");
        }

        if (MultiStepTerms.Any(term => lower.Contains(term, StringComparison.Ordinal)) || text.Length > 240)
        {
            score += 2;
            reasons.Add("multi_step_or_long");
        }

        if (ApprovalTerms.Any(term => lower.Contains(term, StringComparison.Ordinal)))
        {
            score += 4;
            reasons.Add("high_risk_or_external");
        }

        // A question mark, ASCII or full-width, lowers the score by one, never below zero.
        if (text.Contains("?") || text.Contains("？"))
            score = Math.Max(0, score - 1);

        // An approval term forces PlanForApproval whatever the score. Example: "run the tests?"
        // scores 2 - 1 = 1, giving LightPlan; "deploy to production" scores 3 + 4 = 7.
        var route = reasons.Contains("high_risk_or_external", StringComparer.Ordinal) || score >= 6
            ? TaskExecutionRoute.PlanForApproval
            : score >= 3
                ? TaskExecutionRoute.FullPlan
                : score >= 1
                    ? TaskExecutionRoute.LightPlan
                    : TaskExecutionRoute.ExecutorOnly;

        return new TaskRouteDecision(route, score, reasons);
    }
}
