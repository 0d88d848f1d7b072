using Microsoft.Extensions.AI;
using Microsoft.Agents.AI;

namespace BraneRen.Core.Agent;

/// <summary>
/// Configuration options for constructing a <see cref="ReActAgent"/> — the orchestration
/// wrapper over an M.E.AI <see cref="IChatClient"/> with retry policies, plan-approval
/// gates, and agent metadata (name, description, tools).
/// </summary>
public class ReActAgentOptions
{
    /// <summary>Per-turn model override.</summary>
    public string? ModelOverride { get; set; }

    /// <summary>Effort tier for reasoning-capable providers: <c>"low"</c> / <c>"medium"</c> / <c>"high"</c>.</summary>
    public string? Effort { get; set; }

    /// <summary>Override for the agent's system prompt.</summary>
    public string? SystemPrompt { get; set; }

    /// <summary>Optional human-readable description.</summary>
    public string? Description { get; set; }

    /// <summary>Maximum output tokens per turn. <c>null</c> defers to provider default.</summary>
    public int? MaxOutputTokens { get; set; }

    /// <summary>
    /// Soft iteration budget for tool-call rounds.
    /// </summary>
    public int MaxIterations { get; set; } = 10;

    /// <summary>
    /// Hard ceiling — the agent terminates even if the model is still requesting tools.
    /// </summary>
    public int AbsoluteMaxIterations { get; set; } = 25;

    /// <summary>
    /// Enable streaming responses. Default <c>true</c>.
    /// </summary>
    public bool EnableStreaming { get; set; } = true;

    /// <summary>Maximum number of tools that may run in parallel.</summary>
    public int MaxParallelTools { get; set; } = 3;

    /// <summary>Maximum tool-call rounds per run.</summary>
    public int MaxToolRoundsPerRun { get; set; } = 8;

    /// <summary>Retry policy applied to every tool unless overridden.</summary>
    public RetryPolicy DefaultToolRetryPolicy { get; set; } = RetryPolicy.Default;

    /// <summary>Display name for this agent.</summary>
    public string AgentName { get; set; } = "agent";

    /// <summary>Sampling temperature. <c>0.0f</c> for deterministic.</summary>
    public float Temperature { get; set; } = 0.7f;

    /// <summary>Whether the agent performs upfront planning before tool dispatch.</summary>
    public bool EnablePlanning { get; set; } = true;

    /// <summary>Whether the planner's output must be human-approved before execution begins.</summary>
    public bool RequirePlanApproval { get; set; } = false;

    /// <summary>
    /// MAF context providers consumed by agent composition.
    /// </summary>
    public IReadOnlyList<AIContextProvider> AIContextProviders { get; set; }

    /// <summary>
    /// Tools the agent advertises to the model.
    /// </summary>
    public List<AITool> Tools { get; set; } = new();

    /// <summary>
    /// Custom stop tokens beyond the provider defaults.
    /// </summary>
    public List<string> StopSequences { get; set; }
}
