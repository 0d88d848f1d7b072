/*
 * Records returning a versioned task template and submitting one for upsert, with Publish
 * defaulting to true.
 */
using System;

namespace BraneRen.Milanor.Contracts;

public sealed record TaskTemplateResponse(
    Guid Id,
    string Key,
    string Name,
    int Version,
    string Status,
    TaskTemplateDocument Schema);

public sealed record TaskTemplateUpsertRequest(
    string Key,
    string Name,
    TaskTemplateDocument Schema,
    bool Publish = true);
