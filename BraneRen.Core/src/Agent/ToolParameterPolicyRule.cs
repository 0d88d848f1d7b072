/*
 * Rule and result types for ToolParameterPolicy: a rule targets one tool parameter, and an
 * evaluation carries the combined decision, its reason text and the matched rules.
 */
namespace BraneRen.Core.Agent;

public sealed record ToolPolicyEvaluation(
    ToolPolicyDecision Decision,
    string Reason,
    IReadOnlyList<ToolParameterPolicyRule> MatchedRules);

public sealed class ToolParameterPolicyRule
{
    public string ToolName { get; init; } = string.Empty;
    public string ParameterName { get; init; } = string.Empty;
    public ToolParameterMatchKind MatchKind { get; init; }
    public string Pattern { get; init; }
    public ToolPolicyDecision Decision { get; init; } = ToolPolicyDecision.Ask;
    public string Reason { get; init; }
}
