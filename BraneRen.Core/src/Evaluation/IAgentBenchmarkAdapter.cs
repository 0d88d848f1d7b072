/*
 * A named, versioned adapter that builds a manifest from a model id and a list of cases, then
 * executes those cases one at a time.
 */
namespace BraneRen.Core.Evaluation;

public interface IAgentBenchmarkAdapter
{
    string Name { get; }
    string Version { get; }

    AgentEvalManifest CreateManifest(
        string modelId,
        IReadOnlyList<AgentEvalCase> cases);

    Task<AgentEvalExecution> ExecuteAsync(
        AgentEvalCase testCase,
        CancellationToken cancellationToken);
}
