/*
 * Immutable record of task search parameters: type key, page size, optional before-values and an
 * excluded requester.
 */
namespace BraneRen.Milanor.Application;

public sealed record TaskSearchCriteria(
    string TaskTypeKey,
    int PageSize,
    DateTimeOffset? BeforePublishedAt = null,
    Guid? BeforeId = null,
    string? ExcludeRequesterId = null);
