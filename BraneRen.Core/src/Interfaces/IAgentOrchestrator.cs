/*
 * Orchestrator that is initialized with a config and then streams agent events for a user message
 * and its context.
 */
using BraneRen.Core.Entities;

namespace BraneRen.Core.Interfaces;

public interface IAgentOrchestrator
{
    IAsyncEnumerable<AgentStreamEvent> ExecuteAsync(
        string userMessage,
        AgentContext context,
        CancellationToken ct = default);

    Task InitializeAsync(AgentExecutionConfig config, CancellationToken ct = default);

    bool IsInitialized { get; }

    AgentExecutionConfig? CurrentConfig { get; }
}
