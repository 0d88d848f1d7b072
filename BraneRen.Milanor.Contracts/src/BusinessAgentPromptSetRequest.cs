/*
 * Prompt set request; the system prompt and the prompt map both default to null.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record BusinessAgentPromptSetRequest(string? SystemPrompt = null,
    IReadOnlyDictionary<string, string>?                   PurposePrompts = null);
