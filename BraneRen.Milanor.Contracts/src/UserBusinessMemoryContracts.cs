/*
 * Defines the data shapes for a user's business memory: a snapshot of settings and items, and item
 * input.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record BusinessMemoryItem(
    Guid Id,
    string Category,
    string Content,
    string Source,
    DateTimeOffset UpdatedAt);

public sealed record UserBusinessMemoryResponse(
    bool Enabled,
    bool AutoLearn,
    IReadOnlyList<BusinessMemoryItem> Items,
    long Revision,
    DateTimeOffset? UpdatedAt);

/// <summary>
/// Unlike BusinessMemoryItem, input carries no Source or UpdatedAt, and its Id may be left null.
/// </summary>
public sealed record BusinessMemoryInput(
    string Category,
    string Content,
    Guid? Id = null);
