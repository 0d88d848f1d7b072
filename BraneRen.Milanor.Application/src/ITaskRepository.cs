/*
 * Stores MilanorTask objects: get by id (nullable result), list by optional status, search by
 * criteria, and separate calls to add a new task and save an existing one.
 */
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public interface ITaskRepository
{
    Task<MilanorTask?> GetAsync(Guid taskId, CancellationToken cancellationToken);
    Task<IReadOnlyList<MilanorTask>> ListAsync(MilanorTaskStatus? status = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MilanorTask>> SearchAsync(TaskSearchCriteria criteria, CancellationToken cancellationToken);
    Task AddAsync(MilanorTask task, CancellationToken cancellationToken);
    Task SaveAsync(MilanorTask task, CancellationToken cancellationToken);
}
