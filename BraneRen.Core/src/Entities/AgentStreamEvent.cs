/*
 * Carries every kind of streamed agent update in one flat shape. Apart from EventType and
 * AgentName, the fields are nullable, so an event can leave unset whatever does not apply to it.
 * Tool calls are listed as ToolCallInfo entries, each with a nested function name and JSON
 * argument text.
 */
namespace BraneRen.Core.Entities;

/// <summary>
/// Agent 执行过程中推送给前端的一条流式事件。
/// </summary>
public class AgentStreamEvent
{
    public AgentStreamEventType EventType { get; set; }
    public string AgentName { get; set; } = string.Empty;
    public string? NodeId { get; set; }
    public string? ParentNodeId { get; set; }
    public string? NodeType { get; set; }
    public string? ActivityId { get; set; }
    public string? AttemptId { get; set; }
    public string? RequestId { get; set; }
    public string? RequestType { get; set; }
    public string? LifecycleStatus { get; set; }
    public bool? Approved { get; set; }
    public int? Attempt { get; set; }
    public string? Content { get; set; }
    public string? ReasoningContent { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Detail { get; set; }
    public List<ToolCallInfo>? ToolCallInfos { get; set; }
    /// <summary>
    /// Values are typed as object?, so a serializer writes each one according to its runtime type.
    /// </summary>
    public Dictionary<string, object?>? Metadata { get; set; }
    public long? TimestampUnixMs { get; set; }
    public long? DurationMs { get; set; }
    public long? FirstTokenMs { get; set; }
    public int? OriginalCount { get; set; }
    public int? CompressedCount { get; set; }
    public int? OriginalTokens { get; set; }
    public int? CompressedTokens { get; set; }
}

/// <summary>一次工具调用（OpenAI tool_call 形态）。</summary>
public class ToolCallInfo
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty ToolCallFunctionInfo, so a new call can have its name and arguments
    /// filled in without a null check.
    /// </summary>
    public ToolCallFunctionInfo Function { get; set; } = new();
    public ToolCallStatus Status { get; set; }
}

public class ToolCallFunctionInfo
{
    public string Name { get; set; } = string.Empty;
    /// <summary>JSON 参数文本。</summary>
    public string Arguments { get; set; } = string.Empty;
}
