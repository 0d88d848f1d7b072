/*
 * Phase, action and status enumerations for agent runs, tool execution, plan steps, evidence,
 * completion and tool policy. Each enum here takes implicit values that count from zero in
 * declaration order.
 */
namespace BraneRen.Core.Agent;

/// <summary>
/// Inactive is zero, so an unset AgentRunPhase reads as Inactive. Inserting a member renumbers
/// every member after it.
/// </summary>
public enum AgentRunPhase { Inactive, Planning, AwaitingApproval, Executing, Revising, Completed, Blocked, Cancelled, AwaitingPermission, Failed }
public enum AgentRunAction { EnterPlanning, SubmitPlan, Approve, RevisePlan, StartExecution, BeginRevision, CommitRevision, Complete, Block, Cancel, Exit, Send, PermissionGranted, Finish, Fail }
/// <summary>
/// Proposed is the default value, and OutcomeUncertain is a separate member from both Succeeded and
/// Failed.
/// </summary>
public enum ToolExecutionStatus { Proposed, PolicyDenied, AwaitingApproval, ApprovalDenied, Approved, Checkpointed, Started, Succeeded, Failed, Cancelled, TimedOut, OutcomeUncertain }
public enum StepErrorPolicy { Abort, Retry, Skip, Fallback }
public enum PlanStepStatus { Pending, InProgress, Completed, Skipped, Blocked, Failed }
public enum PlanAction { Continue, Retry, Next, Revise, Complete }
public enum EvidenceKind { Tool, File, Check, Approval, ChildReceipt, Output }
public enum CompletionStatus { Completed, Incomplete, Failed, Blocked }
public enum ToolParameterMatchKind { Any, Equals, Prefix, Regex, PathWithin, PathOutside, NetworkHost }
public enum ToolPolicyDecision { Allow, Ask, Deny }
public enum AgentReplayPolicy { RetrySafe, AtMostOnce, HumanResume }
