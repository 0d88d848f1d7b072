/*
 * Builds and recognizes the text forms in which tool failures are reported: each helper prepends a
 * fixed prefix, and IsFailure tests a result string for those prefixes.
 */
using BraneRen.Core.Interfaces;

namespace BraneRen.Core.Agent;

public static class ToolOutcome
{
    public const string ProviderCallFailure = "braneren.provider_call_failure";
    public const string HostTurnReminder = "braneren.host_turn_reminder";
    public const string ErrorPrefix = "Error:";
    public const string ExecutionErrorPrefix = "Tool execution error:";
    public const string BlockedPrefix = "Blocked:";
    public const string WarningPrefix = "⚠️";

    public static string Error(string message) => ErrorPrefix + " " + message;
    public static string ExecutionError(string message) => ExecutionErrorPrefix + " " + message;
    public static string Blocked(string reason) => BlockedPrefix + " " + reason;

    public static string DescribeFailure(ToolResult result, bool invocationStarted)
    {
        // An unset kind is reported as ExecutionFailed. Example: no kind, invoked, exit code 2, no
        // message gives "Error: [kind=ExecutionFailed; execution=invoked; exit_code=2] Tool
        // execution failed.", with the trailing space from the empty reminder trimmed.
        var kind = result.ErrorKind == ToolErrorKind.None ? ToolErrorKind.ExecutionFailed : result.ErrorKind;
        var execution = invocationStarted ? "invoked" : "not_started";
        var exit = result.ExitCode is { } code ? $"; exit_code={code}" : "";
        var reminder = kind switch
        {
            ToolErrorKind.InvalidArguments => "Check the tool schema and correct the arguments before trying again.",
            ToolErrorKind.PolicyDenied or ToolErrorKind.ApprovalRequired or ToolErrorKind.ApprovalDenied => "Respect the authorization result.",
            ToolErrorKind.TimedOut or ToolErrorKind.OutcomeUncertain => "Check the actual state before retrying a side-effecting operation.",
            _ => ""
        };
        return Error($"[kind={kind}; execution={execution}{exit}] {result.ErrorMessage ?? "Tool execution failed."} {reminder}".TrimEnd());
    }

    /// <summary>
    /// Only the "Error:" prefix ignores case; any text starting with the warning sign counts as a
    /// failure, which includes the warnings ToolCallMonitor returns. Null yields false.
    /// </summary>
    public static bool IsFailure(string? result) =>
        result?.StartsWith(ErrorPrefix, StringComparison.OrdinalIgnoreCase) == true
     || result?.StartsWith(ExecutionErrorPrefix, StringComparison.Ordinal) == true
     || result?.StartsWith(BlockedPrefix, StringComparison.Ordinal) == true
     || result?.StartsWith(WarningPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Returns the string itself when it is a failure, else null.
    /// </summary>
    public static string? TryGetError(string? result) => IsFailure(result) ? result : null;
}
