/*
 * Thrown when a task id cannot be found, keeping that id for the caller.
 */
namespace BraneRen.Milanor.Application;

public sealed class TaskNotFoundException : KeyNotFoundException
{
    public TaskNotFoundException(Guid taskId)
        : base("任务不存在或已被删除。")
    {
        TaskId = taskId;
    }

    public Guid TaskId { get; }
}
