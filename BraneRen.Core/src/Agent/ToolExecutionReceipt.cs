/*
 * Holds the record of one tool call: identity, policy and approval outcome, timing, error details,
 * result size and digest, output kind, and touched artifacts, paths and hosts. GetOutcome maps a
 * ToolResult to a status, CaptureOutput copies output metadata from a result, Digest fingerprints
 * text, and ToTraceData flattens the whole receipt into string pairs for tracing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraneRen.Core.Agent;

/// <summary>
/// Durable-safe summary of one model-requested tool call. It deliberately excludes raw tool arguments, raw result text, and stdout/stderr.
/// </summary>
public sealed class ToolExecutionReceipt
{
    /// <summary>
    /// A fresh GUID per instance in "N" format: 32 hex digits, no hyphens.
    /// </summary>
    public string ReceiptId { get; init; } = Guid.NewGuid().ToString("N");
    public string CallId { get; init; } = string.Empty;
    public string ToolName { get; init; } = string.Empty;
    public string IdempotencyKey { get; init; } = string.Empty;
    public string ArgumentsDigest { get; init; } = string.Empty;
    /// <summary>
    /// Keys compare ignoring case; the map is written out as JSON by ToTraceData.
    /// </summary>
    public Dictionary<string, string> RedactedArguments { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public string? WorkingDirectory { get; init; }
    public AgentReplayPolicy ReplayPolicy { get; set; } = AgentReplayPolicy.HumanResume;
    public ToolPolicyDecision PolicyDecision { get; set; }
    public string? PolicyReason { get; set; }
    public ToolExecutionStatus Status { get; set; }
    public static ToolExecutionStatus GetOutcome(BraneRen.Core.Interfaces.ToolResult? result)
    {
        // Success is checked before ErrorKind, so a successful result is Succeeded whatever its
        // error fields hold.
        if (result is null) return ToolExecutionStatus.Failed;
        if (result.Success) return ToolExecutionStatus.Succeeded;
        // The approval and uncertainty kinds are matched first, so a result with ErrorKind
        // ApprovalRequired and TimedOut set becomes AwaitingApproval; the Cancelled and TimedOut
        // flags then count even when ErrorKind names something else, with cancellation winning
        // over timeout.
        return result.ErrorKind switch
        {
            BraneRen.Core.Interfaces.ToolErrorKind.ApprovalRequired => ToolExecutionStatus.AwaitingApproval,
            BraneRen.Core.Interfaces.ToolErrorKind.ApprovalDenied => ToolExecutionStatus.ApprovalDenied,
            BraneRen.Core.Interfaces.ToolErrorKind.OutcomeUncertain => ToolExecutionStatus.OutcomeUncertain,
            _ when result.Cancelled || result.ErrorKind == BraneRen.Core.Interfaces.ToolErrorKind.Cancelled => ToolExecutionStatus.Cancelled,
            _ when result.TimedOut || result.ErrorKind == BraneRen.Core.Interfaces.ToolErrorKind.TimedOut => ToolExecutionStatus.TimedOut,
            _ => ToolExecutionStatus.Failed
        };
    }
    public bool? Approved { get; set; }
    public string? ApprovalId { get; set; }
    public string? CheckpointId { get; set; }
    public long AuthorityEpoch { get; set; }
    /// <summary>
    /// Defaults to construction time in UTC, so it records when the receipt was built unless set
    /// explicitly.
    /// </summary>
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; set; }
    public long? DurationMs { get; set; }
    public BraneRen.Core.Interfaces.ToolErrorKind ErrorKind { get; set; }
    public string? ErrorMessage { get; set; }
    public int? ExitCode { get; set; }
    public bool TimedOut { get; set; }
    public bool Cancelled { get; set; }
    public string? ResultDigest { get; set; }
    public int? ResultLength { get; set; }
    public int? OriginalResultLength { get; set; }
    public bool ResultTruncated { get; set; }
    /// <summary>
    /// This and OutputKind are always written to trace data; CaptureOutput overwrites both from the
    /// result's output.
    /// </summary>
    public string OutputSchemaVersion { get; set; } = "1";
    public BraneRen.Core.Interfaces.ToolOutputKind OutputKind { get; set; }
    public List<string> ArtifactIds { get; init; } = [];
    public List<string> ReadPaths { get; init; } = [];
    public List<string> WritePaths { get; init; } = [];
    public List<string> NetworkHosts { get; init; } = [];
    public Dictionary<string, string> ToTraceData()
    {
        // These nine keys are always present; the fields below are added only when set, non-null
        // or non-default.
        var data = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["receipt_id"] = ReceiptId,
            ["call_id"] = CallId,
            ["tool_name"] = ToolName,
            ["idempotency_key"] = IdempotencyKey,
            ["arguments_digest"] = ArgumentsDigest,
            ["status"] = Status.ToString(),
            ["policy_decision"] = PolicyDecision.ToString(),
            ["replay_policy"] = ReplayPolicy.ToString(),
            ["started_at"] = StartedAt.ToString("O")
        };
        if (PolicyReason is not null) data["policy_reason"] = PolicyReason;
        // bool.ToString gives "True" or "False", whereas the flags below write lowercase "true".
        if (Approved.HasValue) data["approved"] = Approved.Value.ToString();
        if (ApprovalId is not null) data["approval_id"] = ApprovalId;
        if (CheckpointId is not null) data["checkpoint_id"] = CheckpointId;
        if (FinishedAt.HasValue) data["finished_at"] = FinishedAt.Value.ToString("O");
        if (DurationMs.HasValue) data["duration_ms"] = DurationMs.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (ErrorKind != BraneRen.Core.Interfaces.ToolErrorKind.None) data["error_kind"] = ErrorKind.ToString();
        // Error text is cut to its first 512 characters.
        if (ErrorMessage is not null) data["error_message"] = ErrorMessage.Length > 512 ? ErrorMessage[..512] : ErrorMessage;
        if (ExitCode.HasValue) data["exit_code"] = ExitCode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (TimedOut) data["timed_out"] = "true";
        if (Cancelled) data["cancelled"] = "true";
        if (ResultDigest is not null) data["result_digest"] = ResultDigest;
        if (ResultLength.HasValue) data["result_length"] = ResultLength.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (OriginalResultLength.HasValue) data["original_result_length"] = OriginalResultLength.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (ResultTruncated) data["result_truncated"] = "true";
        data["output_schema_version"] = OutputSchemaVersion;
        data["output_kind"] = OutputKind.ToString();
        // List fields are joined with "|" into one value and omitted when empty.
        if (ArtifactIds.Count > 0) data["artifact_ids"] = string.Join("|", ArtifactIds);
        if (ReadPaths.Count > 0) data["read_paths"] = string.Join("|", ReadPaths);
        if (WritePaths.Count > 0) data["write_paths"] = string.Join("|", WritePaths);
        if (NetworkHosts.Count > 0) data["network_hosts"] = string.Join("|", NetworkHosts);
        // Written even when there are no arguments, giving "{}".
        data["redacted_arguments_json"] = JsonSerializer.Serialize(RedactedArguments);
        return data;
    }

    public static string Digest(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant()[..16];

    public void CaptureOutput(BraneRen.Core.Interfaces.ToolResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var output = result.GetOrCreateOutput();
        OutputSchemaVersion = output.SchemaVersion;
        OutputKind = output.Kind;
        // Cleared first so that calling again replaces the IDs rather than appending; blank
        // artifact IDs are dropped.
        ArtifactIds.Clear();
        ArtifactIds.AddRange(output.Artifacts.Where(artifact => !string.IsNullOrWhiteSpace(artifact.ArtifactId)).Select(artifact => artifact.ArtifactId));
    }
}
