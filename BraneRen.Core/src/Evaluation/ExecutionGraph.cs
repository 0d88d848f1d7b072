namespace BraneRen.Core.Evaluation;

/// <summary>Execution graph change recorded with an episode step.</summary>
public sealed class ExecutionGraphDelta { }

/// <summary>Execution graph state recorded with an episode step.</summary>
public sealed class ExecutionGraphSnapshot { }
