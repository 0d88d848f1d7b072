/*
 * Repeat intervals and run statuses for scheduled tasks, with Once and Pending as the zero
 * defaults.
 */
namespace BraneRen.Core.Interfaces;

public enum ScheduledTaskRepeat
{
    Once,
    Daily,
    Weekly,
    Monthly
}
public enum ScheduledTaskRunStatus
{
    Pending,
    Queued,
    Running,
    Succeeded,
    Failed,
    Skipped,
    Interrupted,
    Missed
}
