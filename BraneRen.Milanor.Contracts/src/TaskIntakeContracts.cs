/*
 * Immutable records for task intake: a step that asks one question bound to a field path, and the
 * incoming message request.
 */
using System.Collections.Generic;

namespace BraneRen.Milanor.Contracts;

public sealed record InteractionStep(
    string StepId,
    string FieldPath,
    string InputType,
    string Question,
    IReadOnlyList<TemplateOption> Options,
    bool Required = true,
    bool Blocking = true,
    string? HelpText = null);

/// <summary>
/// Only Message is required; InferenceRoute defaults to "server".
/// </summary>
public sealed record TaskIntakeRequest(
    string Message,
    string? IntakeRunId = null,
    string? TaskTypeKey = null,
    string InferenceRoute = "server",
    string? ConversationId = null,
    IReadOnlyList<ConversationTurn>? History = null);
