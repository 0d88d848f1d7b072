/*
 * Immutable quality precheck result from one agent run, bundling findings, missing artifacts, the
 * task and a human action.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record QualityPrecheckResponse(
    Guid TaskId,
    Guid AgentRunId,
    string Decision,
    string Summary,
    IReadOnlyList<string> Findings,
    IReadOnlyList<string> MissingArtifacts,
    TaskResponse Task,
    HumanActionRequestResponse HumanAction,
    ConversationAnalysisResponse Analysis);
