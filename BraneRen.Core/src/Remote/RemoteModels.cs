/*
 * Names the remote operations as fixed strings, with checks for whether an operation is known,
 * needs a grant, or only reads. Also declares the records for device enrollment, device status,
 * grant requests, command requests and the command envelope that is addressed from a controller
 * device to a target device.
 */
namespace BraneRen.Core.Remote;

public static class RemoteOperations
{
    public const string RequestGrant = "request_grant";
    public const string GetGrant = "get_grant";
    public const string ListSessions = "list_sessions";
    public const string CreateSession = "create_session";
    public const string GetSession = "get_session";
    public const string RenameSession = "rename_session";
    public const string DeleteSession = "delete_session";
    public const string SendMessage = "send_message";
    public const string AttachSession = "attach_session";
    public const string Control = "control";
    public const string PlanDecision = "plan_decision";
    public const string ApprovalDecision = "approval_decision";
    public const string InterruptedTurnDecision = "interrupted_turn_decision";
    public const string SaveAgentActions = "save_agent_actions";

    /// <summary>
    /// Matches by exact, case-sensitive string comparison, so "Send_Message" or null gives false;
    /// every constant declared above is accepted.
    /// </summary>
    public static bool IsSupported(string operation) => operation is RequestGrant or ListSessions or PlanDecision or GetGrant or CreateSession or RenameSession or DeleteSession or AttachSession or GetSession or SendMessage or Control or ApprovalDecision or InterruptedTurnDecision or SaveAgentActions;

    /// <summary>
    /// Any string other than the two grant operations returns true, including unsupported ones,
    /// e.g. "send_message" gives true and "get_grant" gives false.
    /// </summary>
    public static bool RequiresGrant(string operation)
        => operation is not RequestGrant and not GetGrant;

    /// <summary>
    /// GetGrant counts as read-only even though it needs no grant.
    /// </summary>
    public static bool IsReadOnly(string operation)
        => operation is GetGrant or ListSessions or GetSession or AttachSession;
}

public sealed record RemoteDeviceEnrollmentRequest(string InstallationId, string Name, string Kind);

public sealed record RemoteDeviceEnrollment(string DeviceId, string DeviceCredential, string Kind)
{
    /// <summary>
    /// Leaves DeviceCredential out of the text, unlike the default record ToString, which would
    /// list every property.
    /// </summary>
    public override string ToString()
        => $"RemoteDeviceEnrollment {{ DeviceId = {DeviceId}, Kind = {Kind} }}";
}

public sealed record RemoteDeviceInfo(string DeviceId, string Name, string Kind, bool IsOnline, bool IsRevoked = false);

public sealed record RemoteGrantRequest(string? DisplayName = null);

public sealed record RemoteCommandRequest(string RequestId, string Operation, string PayloadJson);

public sealed record RemoteCommandEnvelope(
    string CommandId,
    string ControllerDeviceId,
    string TargetDeviceId,
    string ControllerName,
    string Operation,
    string PayloadJson,
    long ExpiresAtUnixMs);
