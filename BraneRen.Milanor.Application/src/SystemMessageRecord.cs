/*
 * Immutable system message carrying audience, level, creator, creation time, optional expiry and
 * an active flag.
 */
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public sealed record SystemMessageRecord(
    Guid Id,
    string Title,
    string Body,
    string Level,
    string Audience,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    bool IsActive);
