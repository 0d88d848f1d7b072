/*
 * Enums that classify a tool call's failure reason and the shape of its output.
 */
namespace BraneRen.Core.Interfaces;

public enum ToolErrorKind
{
    /// <summary>
    /// Being zero, this is the value a default-initialized field holds.
    /// </summary>
    None = 0,
    InvalidArguments,
    Unavailable,
    NotFound,
    PolicyDenied,
    ApprovalRequired,
    CheckpointFailed,
    NetworkDenied,
    TimedOut,
    Cancelled,
    ResourceLimit,
    ExecutionFailed,
    ApprovalDenied,
    OutcomeUncertain,
    PermissionDenied,
    Protocol,
    Transport
}

public enum ToolOutputKind
{
    Empty = 0,
    Text,
    Json,
    Artifact,
    Mixed,
    Error
}
