/*
 * Immutable run request; omitted budgets default to 12000 tokens and six rounds.
 */
namespace BraneRen.Milanor.Agent;

public sealed record LocalRunRequest(string OperationId, string ConversationId, string Prompt, int TokenBudget = 12000, int MaxRounds = 6, IReadOnlyList<string>? AllowedToolNames = null);
