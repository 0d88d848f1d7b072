/*
 * These are the data shapes for agents: a stored definition, the per-run context, and the
 * delegation settings kept in an agent's config JSON. AgentContext mixes serializable data
 * (history, variables, plan, run state, metrics) with [JsonIgnore] members: callbacks, tool
 * handlers, the compaction store and its identity string, and the assistant profile. A serialized
 * context therefore carries only the data. Those injected members must be set again on any context
 * rebuilt from JSON. AgentExecutionConfig pins every property to a snake_case JSON key, so
 * renaming a C# property leaves the stored format unchanged.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BraneRen.Core.Agent;
using BraneRen.Core.Configuration;
using BraneRen.Core.Interfaces;

namespace BraneRen.Core.Entities;

/// <summary>
/// Agent 开发定义（对应数据库 Agent 表）。
/// </summary>
public class AgentDefinition
{
    /// <summary>Agent 唯一名称。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Agent 类型：Orchestrator / Executor / Loop。</summary>
    public string AgentType { get; set; } = string.Empty;

    /// <summary>System Prompt 文本或 Prompt Registry 引用。</summary>
    public string? SystemPromptReference { get; set; }

    /// <summary>可调用工具白名单，null 表示全开放。</summary>
    public List<string>? ToolWhitelist { get; set; }

    /// <summary>ReAct 最大迭代次数。</summary>
    public int MaxIterations { get; set; } = 10;

    /// <summary>覆盖默认模型（可选）。</summary>
    public string? ModelOverride { get; set; }

    /// <summary>扩展参数（temperature、timeout 等）。</summary>
    public Dictionary<string, string>? Parameters { get; set; }
}

/// <summary>
/// Agent 执行时的完整上下文（线程隔离）。
/// </summary>
public class AgentContext
{
    /// <summary>会话 ID。</summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>业务上下文 ID（如聊天 ID、RPA 会话 ID）。</summary>
    public string BizId { get; set; } = string.Empty;

    /// <summary>对话历史消息列表。</summary>
    public List<ChatMessage> ConversationHistory { get; set; } = new();

    /// <summary>本次会话可见/可调用的工具定义。</summary>
    public List<ToolDefinition> AvailableTools { get; set; } = new();

    /// <summary>工具处理器（名称 → 处理器），按需注入。</summary>
    [JsonIgnore]
    public Dictionary<string, IToolHandler> ToolHandlers { get; set; } = new();

    /// <summary>线程安全的跨工具共享变量包。</summary>
    public ConcurrentDictionary<string, object> Variables { get; set; } = new();

    /// <summary>最大推理迭代次数，防护死循环。</summary>
    public int MaxIterations { get; set; } = 10;
    /// <summary>父 Agent 名称。</summary>
    public string? ParentAgentName { get; set; }
    /// <summary>可持久化的一等执行计划。</summary>
    public OrchestrationPlan? ExecutionPlan { get; set; } = null;
    public string? ModelName { get; set; } = null;
    public bool ForceContextCompaction { get; set; }
    /// <summary>
    /// The compaction store and its identity are both left out of JSON, so a deserialized context
    /// has neither until they are set again.
    /// </summary>
    [JsonIgnore]
    public IConversationCompactionStore? ConversationCompactionStore { get; set; }
    [JsonIgnore]
    public string? ConversationCompactionIdentity { get; set; }
    public TaskSpec? TaskSpec { get; set; } = null;
    public EvidenceBundle? EvidenceBundle { get; set; } = null;
    /// <summary>
    /// The gate receives the current run state and returns a run state asynchronously. Null means
    /// no gate is set.
    /// </summary>
    [JsonIgnore]
    public Func<AgentRunState, CancellationToken, Task<AgentRunState>>? PlanApprovalGate { get; set; } = null;
    [JsonIgnore]
    public Action<AgentRunState>? RuntimeStateChanged { get; set; } = null;
    /// <summary>
    /// This is the post-turn counterpart of TurnCheckpointAsync below, with the same turn context
    /// type.
    /// </summary>
    [JsonIgnore]
    public Func<ReActTurnContext, CancellationToken, Task>? TurnCompletedAsync { get; set; } = null;

    /// <summary>Supplies the otherwise opaque native ReAct turn, tools, and
    /// pre-turn context before it runs, for pre-send and per-turn capture.</summary>
    [JsonIgnore]
    public Func<ReActTurnContext, CancellationToken, Task>?
        TurnCheckpointAsync { get; set; }

    /// <summary>
    /// Unlike the plan gate, this one answers with a bool per tool round rather than a replacement
    /// state.
    /// </summary>
    [JsonIgnore]
    public Func<ReActTurnContext, CancellationToken, Task<bool>>? ToolRoundApprovalGate { get; set; } = null;
    public string? ParentAgentId { get; set; } = null;
    public string? ParentNodeId { get; set; } = null;
    /// <summary>
    /// The delegation depth starts at zero for a context that sets no parent.
    /// </summary>
    public int DelegationDepth { get; set; } = 0;
    /// <summary>
    /// The callback takes three strings; their meaning is set by whoever assigns it.
    /// </summary>
    [JsonIgnore]
    public Action<string, string, string>? Notify { get; set; }
    public string? WorkflowId { get; set; }
    /// <summary>
    /// Auto is used unless a caller sets another mode.
    /// </summary>
    public OrchestrationMode OrchestrationMode { get; set; } = OrchestrationMode.Auto;
    public string? WorkingDirectory { get; set; }
    [JsonIgnore]
    public WorkspaceAssistantProfile? AssistantProfile { get; set; }
    [JsonIgnore]
    public Action<AgentStreamEvent>? OnAgentEvent { get; set; } = null;
    /// <summary>
    /// The run state is created eagerly, so a new context never starts with a null RuntimeState.
    /// </summary>
    public AgentRunState RuntimeState { get; set; } = new();
    /// <summary>
    /// These metrics use a plain Dictionary, unlike the concurrent Variables bag, so concurrent
    /// writers get no thread safety here.
    /// </summary>
    public Dictionary<string, object> ExecutionMetrics { get; set; } = new();
}

/// <summary>
/// 嵌入在 Agent 定义中的缺省工具/工作流委托（序列化后存入 Agent.Config JSON）。
/// </summary>
public class AgentExecutionConfig
{
    /// <summary>
    /// Each key is fixed to snake_case, so the JSON format stays stable whatever the C# naming.
    /// </summary>
    [JsonPropertyName("master_agent_id")]
    public string MasterAgentId { get; set; } = string.Empty;
    [JsonPropertyName("system_prompt")]
    public string SystemPrompt { get; set; } = string.Empty;
    [JsonPropertyName("system_layer_prompt")]
    public string SystemLayerPrompt { get; set; } = string.Empty;
    [JsonPropertyName("function_layer_prompt")]
    public string FunctionLayerPrompt { get; set; } = string.Empty;
    [JsonPropertyName("business_layer_prompt")]
    public string BusinessLayerPrompt { get; set; } = string.Empty;
    [JsonPropertyName("system_layer_version")]
    public string SystemLayerVersion { get; set; } = string.Empty;
    [JsonPropertyName("function_layer_version")]
    public string FunctionLayerVersion { get; set; } = string.Empty;
    [JsonPropertyName("business_layer_version")]
    public string BusinessLayerVersion { get; set; } = string.Empty;
    /// <summary>
    /// A config that omits delegation_policy gets "Guided".
    /// </summary>
    [JsonPropertyName("delegation_policy")]
    public string DelegationPolicy { get; set; } = "Guided";
    [JsonPropertyName("max_iterations")]
    public int MaxIterations { get; set; } = 10;
    [JsonPropertyName("sub_agents")]
    public List<ExecutableSubAgentConfig> SubAgents { get; set; } = new();
    [JsonPropertyName("workflows")]
    public List<ExecutableWorkflowConfig> Workflows { get; set; } = new();
    /// <summary>
    /// This holds a JSON document as a string; it is not parsed into objects here.
    /// </summary>
    [JsonPropertyName("function_tools_json")]
    public string FunctionToolsJson { get; set; } = string.Empty;
    /// <summary>
    /// A config that omits this key gets false, meaning no plan approval is required.
    /// </summary>
    [JsonPropertyName("require_plan_approval")]
    public bool RequirePlanApproval { get; set; }
}
