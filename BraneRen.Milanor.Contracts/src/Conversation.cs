/*
 * Immutable records for a conversation analysis call: a request carries the new message, optional
 * prior turns and context, with defaulted route and purpose.
 */
using System.Collections.Generic;

namespace BraneRen.Milanor.Contracts;

public sealed record ConversationTurn(string Role, string Content);

/// <summary>
/// Only Message is required, so a bare call uses route "local" and purpose "task_intake".
/// </summary>
public sealed record ConversationAnalysisRequest(
    string Message,
    string InferenceRoute = "local",
    string? ConversationId = null,
    IReadOnlyList<ConversationTurn>? History = null,
    string? TaskTypeKey = null,
    string? TemplateSchemaJson = null,
    string Purpose = "task_intake");
