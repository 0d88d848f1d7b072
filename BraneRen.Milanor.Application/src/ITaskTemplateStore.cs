/*
 * Reads published task templates: listing all of them, getting one by key or null, and fetching
 * specific versions by id. CreateVersionAsync adds a version under a key, with a name, schema
 * JSON, a publish flag and the creator.
 */
namespace BraneRen.Milanor.Application;

public interface ITaskTemplateStore
{
    Task<IReadOnlyList<TaskTemplateRecord>> ListPublishedAsync(CancellationToken cancellationToken);
    Task<TaskTemplateRecord?> GetPublishedAsync(string key, CancellationToken cancellationToken);
    Task<IReadOnlyList<TaskTemplateRecord>> GetPublishedVersionsAsync(
        IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken);

    Task<TaskTemplateRecord> CreateVersionAsync(
        string key,
        string name,
        string schemaJson,
        bool publish,
        string createdBy,
        CancellationToken cancellationToken);
}
