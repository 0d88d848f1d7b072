/*
 * Four routes for running a task, with ExecutorOnly as the default.
 */
namespace BraneRen.Core.Agent;

public enum TaskExecutionRoute { ExecutorOnly, LightPlan, FullPlan, PlanForApproval }
