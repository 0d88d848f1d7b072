/*
 * Persists system message records: listing them with or without inactive ones, adding one, and
 * setting one's active flag by id, with the record returned.
 */
namespace BraneRen.Milanor.Application;

public interface ISystemMessageStore
{
    Task<IReadOnlyList<SystemMessageRecord>> ListAsync(bool includeInactive, CancellationToken cancellationToken);
    Task<SystemMessageRecord> AddAsync(SystemMessageRecord record, CancellationToken cancellationToken);
    Task<SystemMessageRecord> SetActiveAsync(Guid id, bool active, CancellationToken cancellationToken);
}
