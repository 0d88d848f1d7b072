using System;
using System.Collections.Generic;
using BraneRen.Core.Agent;
using BraneRen.Core.Entities;

namespace BraneRen.Core.Remote;

/// <summary>Chunk of a remote conversation history.</summary>
/// <param name="MessageId">Message this fragment belongs to.</param>
/// <param name="Offset">Offset of this fragment within the message.</param>
/// <param name="Data">Raw bytes for this fragment.</param>
/// <param name="Final">True when this is the last fragment.</param>
public sealed record RemoteHistoryFragment(string MessageId, int Offset, byte[] Data, bool Final);

/// <summary>Serializable snapshot of a chat message as carried by remote wire frames.</summary>
public sealed record RemoteMessageSnapshot(
    string MessageId,
    string TurnId,
    string Role,
    string MessageContent,
    DateTime CreatedAt,
    string? AgentActionsJson = null,
    string? ExecutionTraceJson = null)
{
    /// <summary>Builds a snapshot from a local persisted <see cref="ChatMessage"/>.</summary>
    public static RemoteMessageSnapshot FromMessage(ChatMessage message) => new(
        message.MessageId,
        message.TurnId,
        message.Role,
        message.MessageContent,
        message.CreatedAt,
        message.AgentActionsJson,
        message.ExecutionTraceJson);

    /// <summary>Rehydrates a local <see cref="ChatMessage"/> from this snapshot.</summary>
    public ChatMessage ToMessage() => new()
    {
        MessageId = MessageId,
        TurnId = TurnId,
        Role = Role,
        MessageContent = MessageContent,
        CreatedAt = CreatedAt,
        AgentActionsJson = AgentActionsJson,
        ExecutionTraceJson = ExecutionTraceJson
    };
}

/// <summary>Outcome of a remote turn submission: whether a turn started and its identifiers.</summary>
/// <param name="SessionId">Session the request targeted.</param>
/// <param name="Started">True when a new turn was started.</param>
/// <param name="TurnId">Identifier of the started turn, when available.</param>
/// <param name="AssistantMessageId">Identifier of the assistant reply, when available.</param>
public sealed record RemoteTurnReceipt(
    string SessionId,
    bool Started,
    string? TurnId = null,
    string? AssistantMessageId = null);

/// <summary>Result of a remote action, optionally carrying the resulting run state.</summary>
/// <param name="Accepted">True when the request was accepted.</param>
/// <param name="Reason">Reason text, if any.</param>
/// <param name="State">Agent run state after the action, when available.</param>
public sealed record RemoteActionResult(bool Accepted, string? Reason, AgentRunState? State = null);

/// <summary>Information about a remote grant.</summary>
/// <param name="ControllerDeviceId">Device id of the controlling party.</param>
/// <param name="ControllerName">Display name of the controlling party.</param>
/// <param name="State">Grant state.</param>
/// <param name="WorkspaceId">Workspace the grant applies to.</param>
/// <param name="Revision">Revision of the grant record.</param>
public sealed record RemoteGrantInfo(
    string ControllerDeviceId,
    string ControllerName,
    string State,
    string WorkspaceId = "",
    long Revision = 0);

/// <summary>Current status of this device's remote host role.</summary>
/// <param name="Enabled">True when remote host mode is enabled.</param>
/// <param name="Connected">True when the host is connected.</param>
/// <param name="DeviceId">This device's remote device id.</param>
/// <param name="Error">Error message, if any.</param>
/// <param name="Grants">Known grants.</param>
public sealed record RemoteHostStatus(
    bool Enabled,
    bool Connected,
    string? DeviceId,
    string? Error,
    IReadOnlyList<RemoteGrantInfo> Grants);
