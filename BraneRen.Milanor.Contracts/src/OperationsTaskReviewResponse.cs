/*
 * Immutable result of one agent run reviewing an operations task: decision, risk flags, missing
 * fields, analysis.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record OperationsTaskReviewResponse(
    Guid TaskId,
    Guid AgentRunId,
    string Decision,
    string Summary,
    IReadOnlyList<string> RiskFlags,
    IReadOnlyList<string> MissingFields,
    IReadOnlyList<InteractionStep> HumanSteps,
    ConversationAnalysisResponse Analysis);
