/*
 * The runner executes an evaluation case asynchronously, and the oracle then scores that case
 * against the execution.
 */
namespace BraneRen.Core.Evaluation;

public interface IAgentEvalRunner
{
    Task<AgentEvalExecution> ExecuteAsync(
        AgentEvalCase testCase,
        CancellationToken cancellationToken);
}

public interface IAgentEvalOracle
{
    AgentEvalScore Evaluate(
        AgentEvalCase testCase,
        AgentEvalExecution execution);
}
