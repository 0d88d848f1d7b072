/*
 * Enumerations for agent tasks, inter-agent messages, delivery and reply modes, stream events,
 * confirmations, delegation, model kinds, orchestration and workflow steps. None of them sets
 * explicit values, so each member's number is its position counted from zero, and the first member
 * is the default.
 */
namespace BraneRen.Core.Entities;

/// <summary>
/// An unset AgentTaskState reads as Submitted.
/// </summary>
public enum AgentTaskState
{
    Submitted,
    Working,
    InputRequired,
    Completed,
    Failed,
    Cancelled,
    Expired,
}
public enum AgentMessageKind { Request, Reply, Notification, Handoff, Steering }
public enum AgentDeliveryMode { Queue, Steer, Notify }
public enum AgentReplyMode { None, Async, RequestReply }
/// <summary>
/// Created is zero, so a message status that was never assigned reads as Created.
/// </summary>
public enum AgentMessageStatus
{
    Created,
    Accepted,
    Queued,
    Claimed,
    Delivered,
    Completed,
    Failed,
    Expired,
    Cancelled,
    Rejected,
}
public enum TimeoutPolicy { Cancel, Retry, AutoApprove }
public enum AgentResultStatus { Continue, Complete, Delegate, Error }
public enum AgentSource { Server, Dynamic }
/// <summary>
/// Event types are numbered by position. Adding a type at the end keeps the existing numbers, but
/// inserting one earlier shifts every type after it; for example, TurnStarted is currently 12.
/// </summary>
public enum AgentStreamEventType
{
    AgentStart,
    AgentReasoning,
    AgentToolCall,
    AgentToolResult,
    AgentContent,
    AgentComplete,
    OrchestrationComplete,
    StepFailed,
    StepRetrying,
    ParallelExecutionStarted,
    ParallelExecutionCompleted,
    Error,
    TurnStarted,
    ModelRoundStarted,
    ModelRoundFirstToken,
    ModelRoundCommitted,
    ModelRoundDiscarded,
    UsageReported,
    ToolProgress,
    RetryStarted,
    RetryCompleted,
    ApprovalRequested,
    ApprovalResolved,
    CompactionStarted,
    CompactionCompleted,
    TurnCompleted,
    ToolCheckpointCreated,
    ToolPolicyEvaluated,
    LeaseAcquired,
    LeaseReleased,
    LeaseRejected,
    ChildReceiptCreated,
    ToolReceiptCreated,
}
public enum ConfirmationStatus { Pending, Confirmed, Rejected, Expired }
public enum DelegationMode { Implicit, Guided, Supervised }
public enum HITLRequestType { ToolExecution, WorkflowStep, AgentDelegation }
public enum LlmRequestStatus { Pending, Processing, Completed, Failed, Cancelled }
/// <summary>
/// Chat is zero and is the default model type.
/// </summary>
public enum ModelType
{
    Chat,
    Vision,
    Embedding,
    Rerank,
    TextToImage,
    TextToSpeech,
    SpeechToText,
}
public enum OrchestrationMode { Auto, Workflow, Dynamic }
public enum OrchestrationPlanType { Sequential, Parallel, Supervised }
public enum StepStatus { Pending, Running, Completed, Failed, Skipped }
public enum ToolCallStatus { Pending, Running, Success, Error }
public enum WorkflowStatus { Pending, Running, Completed, Failed, Interrupted }
