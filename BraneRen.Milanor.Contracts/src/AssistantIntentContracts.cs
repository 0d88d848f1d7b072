/*
 * Immutable request and response records for the assistant: free-form intent requests, task-bound
 * conversation requests, the routed reply, tool definitions and template options.
 */
using System.Text.Json;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// When omitted, CurrentMode is "auto", InferenceRoute is "server", and conversation, history and
/// task id stay null.
/// </summary>
public sealed record AssistantIntentRequest(
    string Message,
    string CurrentMode = "auto",
    string InferenceRoute = "server",
    string? ConversationId = null,
    IReadOnlyList<ConversationTurn>? History = null,
    Guid? CurrentTaskId = null);

public sealed record TaskConversationRequest(
    Guid TaskId,
    string Message,
    string InferenceRoute = "server",
    string? ConversationId = null,
    IReadOnlyList<ConversationTurn>? History = null);

/// <summary>
/// ExtractedFields holds JsonElement values, so fields of any JSON shape pass through untyped.
/// </summary>
public sealed record AssistantIntentResponse(
    string Route,
    string Intent,
    bool UsedModel,
    string? Provider = null,
    string? Model = null,
    long? LatencyMs = null,
    string? ToolName = null,
    string? Reply = null,
    IReadOnlyDictionary<string, JsonElement>? ExtractedFields = null);

/// <summary>
/// TaskScoped defaults to false and RequiredAction to null.
/// </summary>
public sealed record AssistantToolDefinition(
    string Name,
    string Description,
    string Category,
    bool ChangesState,
    bool RequiresConfirmation,
    IReadOnlyList<string> RequiredInputs,
    string? RequiredAction = null,
    bool TaskScoped = false);

public sealed record TemplateOption(string Value, string Label);
