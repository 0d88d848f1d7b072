/*
 * Execution sources and string error codes for scheduled task runs.
 */
namespace BraneRen.Core.Interfaces;

/// <summary>
/// Scheduled is zero and is the default source.
/// </summary>
public enum ScheduledExecutionSource
{
    Scheduled,
    Manual,
    Remote
}
/// <summary>
/// These are const strings, so the compiler copies their values into any code that uses them.
/// Changing a value requires rebuilding that code.
/// </summary>
public static class ScheduledTaskErrorCodes
{
    public const string PolicyDenied = "policy_denied";
    public const string ApprovalUnavailable = "approval_unavailable";
    public const string SessionBusy = "session_busy";
    public const string SessionMissing = "session_missing";
    public const string WaitTimeout = "wait_timeout";
    public const string MissedWindow = "missed_window";
    public const string Cancelled = "cancelled";
    public const string Timeout = "timeout";
    public const string Duplicate = "duplicate";
    public const string ExecutionFailed = "execution_failed";
    public const string InvalidSchedule = "invalid_schedule";
    public const string EmptyResponse = "empty_response";
}
