/*
 * Agent registry filled from config, plus dynamic entries that can be registered, removed, cleared
 * or reclaimed.
 */
using BraneRen.Core.Entities;

namespace BraneRen.Core.Interfaces;

public interface IAgentRegistry
{
    void LoadFromConfig(AgentExecutionConfig config);

    AgentRegistryEntry? FindAgent(string taskDescription, string[]? requiredCapabilities = null);

    AgentRegistryEntry? FindAgentById(string agentId, bool respectCircuitBreaker = true);

    void RegisterDynamic(AgentRegistryEntry entry);

    bool RemoveDynamic(string agentId);

    IReadOnlyList<AgentRegistryEntry> GetAllAgents();

    void ClearDynamic();

    /// <summary>
    /// Both limits are optional, and the result is an int count.
    /// </summary>
    int ReclaimDynamicAgents(TimeSpan? maxIdle = null, int? maxCount = null);
}
