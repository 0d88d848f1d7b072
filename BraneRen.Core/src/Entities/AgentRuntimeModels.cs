namespace BraneRen.Core.Entities;

// Runtime records named by AgentContext, AgentExecutionConfig and the agent interfaces. Nothing in
// this library reads their contents yet, so they carry no members.

/// <summary>模型可见的工具定义。</summary>
public class ToolDefinition { }

/// <summary>可持久化的一等执行计划。</summary>
public class OrchestrationPlan { }

/// <summary>Agent.Config 中的子 Agent 委托配置（sub_agents）。</summary>
public class ExecutableSubAgentConfig { }

/// <summary>Agent.Config 中的工作流委托配置（workflows）。</summary>
public class ExecutableWorkflowConfig { }

/// <summary>Agent 间消息。</summary>
public class AgentMessageEnvelope { }

/// <summary>消息提交回执。</summary>
public class AgentMessageReceipt { }

/// <summary>Agent 注册表条目。</summary>
public class AgentRegistryEntry { }

/// <summary>Agent 任务记录。</summary>
public class AgentTask { }

/// <summary>人工审批请求。</summary>
public class HITLRequest { }
