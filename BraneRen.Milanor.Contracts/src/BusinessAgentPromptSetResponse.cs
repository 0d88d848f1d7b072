/*
 * Prompt set response; the system prompt and map are non-nullable here, and version defaults to
 * zero.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record BusinessAgentPromptSetResponse(string                          SystemPrompt,
    IReadOnlyDictionary<string, string>                                             PurposePrompts,
    int                                                                             Version = 0);
