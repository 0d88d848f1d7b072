using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.DaemonAdapter;

/// <summary>
/// The local record of one delegation round of a claimed assignment: saved before 行之 is asked to
/// start (so a lost answer is resumed under the same operation id), then with the run id and, once
/// known, its terminal status.
/// </summary>
public sealed record ClaimantDelegationReceipt(
    Guid TaskId,
    Guid AssignmentId,
    int TaskRevision,
    int TaskVersion,
    string OperationId,
    long PairingGeneration,
    string? RunId,
    string? TerminalStatus,
    bool ManuallyClosed)
{
    /// <summary>A round is closed once its run ended or the user closed the old record; a new round may then start.</summary>
    public bool IsClosed => ManuallyClosed || TerminalStatus is not null;
}

/// <summary>A delegated delivery saved before it is sent, so a retry repeats the same request under the same key.</summary>
public sealed record PendingDelegatedSubmission(string Key, SubmitDeliveryRequest Request);

/// <summary>What 共工 asks 行之 to do: the claimed assignment, the task revision and version it was claimed at, and the requirements shown to the user.</summary>
public sealed record DelegationStartRequest(
    string OperationId,
    Guid TaskId,
    Guid AssignmentId,
    int TaskRevision,
    int TaskVersion,
    string Title,
    string Requirements);

/// <summary>A run on 行之: queued, running, awaitingApproval (with its plan), completed (with its artifact), failed, cancelled or interrupted.</summary>
public sealed record DelegationRun(
    string RunId,
    string Status,
    DelegationPlan? Plan,
    string? Summary,
    DelegationArtifact? Artifact,
    DateTimeOffset? UpdatedAt);

/// <summary>The plan 行之 waits to have approved; approval names it by id.</summary>
public sealed record DelegationPlan(string PlanId, IReadOnlyList<string> Steps);

/// <summary>The file a completed run produced, with the size and SHA-256 the download is checked against.</summary>
public sealed record DelegationArtifact(string ArtifactId, string Name, long Size, string Sha256);

/// <summary>
/// A failure reported by 行之 or on the way to it. Code is the peer's code (authorization_ended,
/// run_not_found...) or the client's own; IsAmbiguous means the request may or may not have taken
/// effect.
/// </summary>
public sealed class MilanorDelegationException(string code, string message, bool isAmbiguous = false, Exception? inner = null) : Exception(message, inner)
{
    public string Code { get; } = code;
    public bool IsAmbiguous { get; } = isAmbiguous;
}
