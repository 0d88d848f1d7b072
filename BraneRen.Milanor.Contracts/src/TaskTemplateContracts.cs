/*
 * Immutable records describe a task template: a document pairs a modality string with lists of
 * input fields, delivery items and workflow steps, plus optional policy JSON.
 */
using System.Collections.Generic;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Flags default to false and optional strings to null, while Matcher defaults to "text" and
/// Hardness to "soft".
/// </summary>
public sealed record TaskTemplateField(
    string Key,
    string Label,
    string InputType,
    bool Required = false,
    string? RequiredWhen = null,
    bool Searchable = false,
    bool Sensitive = false,
    string? HelpText = null,
    IReadOnlyList<TemplateOption>? Options = null,
    string Matcher = "text",
    string Hardness = "soft",
    string? ApplicableWhen = null,
    string? SearchPath = null);

/// <summary>
/// By default an item is required and expects exactly one entry, since MinimumCount and
/// MaximumCount both default to 1.
/// </summary>
public sealed record TaskTemplateDelivery(
    string Key,
    string Label,
    string Kind,
    bool Required = true,
    int MinimumCount = 1,
    int MaximumCount = 1,
    string? ValidationJson = null,
    string? AcceptanceMode = null);

/// <summary>
/// Steps are required unless stated otherwise, and Condition stays null when omitted.
/// </summary>
public sealed record TaskTemplateWorkflowStep(
    string Key,
    string Label,
    string Actor,
    bool Required = true,
    string? Condition = null);

public sealed record TaskTemplateDocument(
    string Modality,
    IReadOnlyList<TaskTemplateField> Fields,
    IReadOnlyList<TaskTemplateDelivery> Delivery,
    IReadOnlyList<TaskTemplateWorkflowStep> Workflow,
    string? PolicyJson = null);
