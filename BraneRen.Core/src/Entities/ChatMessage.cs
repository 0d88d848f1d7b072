/*
 * A stored conversation message; Content is a read-only alias that always returns MessageContent.
 */
namespace BraneRen.Core.Entities;

/// <summary>
/// 持久化的会话消息（对话记录中的一条）。
/// </summary>
public class ChatMessage
{
    public string MessageId { get; set; } = string.Empty;
    public string TurnId { get; set; } = string.Empty;
    /// <summary>user / assistant / system / tool。</summary>
    public string Role { get; set; } = string.Empty;
    public string MessageContent { get; set; } = string.Empty;
    /// <summary>消息正文（即 MessageContent）。</summary>
    public string Content => MessageContent;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Actions and trace are kept as raw JSON text and are null when absent.
    /// </summary>
    public string? AgentActionsJson { get; set; }
    public string? ExecutionTraceJson { get; set; }
}
