/*
 * Sweeps tasks that are in VersionConfirmed or InProgress and have an accepted or submitted
 * assignment, and expires their stale assignments. Each task runs as its own executor operation
 * under the actor "system", with the task id passed where other callers pass a request hash.
 * Inside, the task is reloaded, and it is saved and audited only if something expired. The return
 * value is the total number of assignments expired.
 */
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public sealed class TaskExpirationService
{
    private readonly ITaskRepository repository;
    private readonly IOperationExecutor operations;
    private readonly IAuditWriter audit;
    private readonly TimeProvider clock;

    public TaskExpirationService(ITaskRepository repository, IOperationExecutor operations, IAuditWriter audit, TimeProvider clock)
    { this.repository = repository; this.operations = operations; this.audit = audit; this.clock = clock; }

    public async Task<int> ExpireAsync(CancellationToken cancellationToken)
    {
        var open = await repository.ListAsync(MilanorTaskStatus.VersionConfirmed, cancellationToken);
        var progressing = await repository.ListAsync(MilanorTaskStatus.InProgress, cancellationToken);
        // This filter runs on the listed snapshot only; each task is loaded again inside its
        // operation.
        var candidates = open.Concat(progressing)
            .Where(task => task.Assignments.Any(item => item.Status is AssignmentStatus.Accepted or AssignmentStatus.Submitted)).ToArray();
        var count = 0;
        foreach (var candidate in candidates) 
        {
            // A ConcurrencyConflictException ends the whole sweep and returns the count so far, so
            // the remaining candidates are not processed in this call. Other exceptions propagate.
            try 
            { 
                count += await operations.ExecuteAsync("ExpireAssignments", "system", candidate.Id.ToString("D"), null, async ct =>
                { 
                    // A task that no longer exists adds 0.
                    var task = await repository.GetAsync(candidate.Id, ct); 
                    if (task is null) return 0; 
                    // The domain decides which assignments are stale relative to the current time.
                    // Saving and auditing are skipped when none are.
                    var expired = task.ExpireStaleAssignments(clock.GetUtcNow()); 
                    if (expired.Count == 0) return 0; 
                    await repository.SaveAsync(task, ct); 
                    await audit.WriteAsync(new AuditRecord(Guid.NewGuid(), "AssignmentsExpired", "system", task.Id, null, null, clock.GetUtcNow(), new Dictionary<string, string>{["count"] = expired.Count.ToString()}), ct); 
                    return expired.Count; 
                }, cancellationToken);
            }
            catch (ConcurrencyConflictException) { break; }
        }
        return count;
    }
}
