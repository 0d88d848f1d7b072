/*
 * Defines the data shapes for reading and creating system messages.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record SystemMessageResponse(
    Guid Id,
    string Title,
    string Body,
    string Level,
    string Audience,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    bool IsActive);

/// <summary>
/// Omitted fields fall back to the "info" level, the "all" audience and a null ExpiresAt.
/// </summary>
public sealed record CreateSystemMessageRequest(
    string Title,
    string Body,
    string Level = "info",
    string Audience = "all",
    DateTimeOffset? ExpiresAt = null);
