/*
 * Records one agent run as a replayable, serializable episode. Callers append timeline events and
 * tool receipts while the run proceeds, then call Complete to store the final state, output and
 * phase. RecordEvent, RecordToolReceipt, RecordToolResult, Complete and Serialize all take the
 * same private lock, so recorders on other threads and the serializer never touch the lists at the
 * same moment. The expectations type holds the checks an evaluator is asked to apply. The result
 * type passes only when every one of its metrics passes.
 */
using System.Text.Json;
using BraneRen.Core.Agent;
using BraneRen.Core.Entities;

namespace BraneRen.Core.Evaluation;

/// <summary>
/// Tool execution receipt captured for an offline episode. ArgumentsJson and Result are
/// intentionally durable because deterministic replay must not re-submit a tool call.
/// </summary>
public sealed class BraneRenToolReceipt
{
    public string CallId { get; set; } = string.Empty;
    public string ToolName { get; set; } = string.Empty;
    public string ArgumentsJson { get; set; } = string.Empty;
    public string? Result { get; set; } = string.Empty;
    /// <summary>
    /// Status stays "Unknown" until RecordToolResult overwrites it with the status the caller
    /// reports.
    /// </summary>
    public string Status { get; set; } = "Unknown";
    public long? DurationMs { get; set; }
    /// <summary>
    /// A receipt whose ReplayPolicy is never set keeps HumanResume.
    /// </summary>
    public AgentReplayPolicy ReplayPolicy { get; set; } = AgentReplayPolicy.HumanResume;
    public long AuthorityEpoch { get; set; }
    public bool WasApproved { get; set; }
    public bool WasSideEffecting { get; set; }
    public string? IdempotencyKey { get; set; }
}

public sealed class BraneRenEpisodeEvent
{
    public string EventType { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public long Sequence { get; set; }
    public string? CorrelationId { get; set; }
    public string? ParentCorrelationId { get; set; }
    public AgentRunPhase Phase { get; set; }
    public int PlanRevision { get; set; }
    public long AuthorityEpoch { get; set; }
    public string? NodeId { get; set; }
    public string? ParentNodeId { get; set; }
    public string? ToolCallId { get; set; }
    public string? ToolName { get; set; }
    public string? Delta { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ActivityId { get; set; }
    public string? AttemptId { get; set; }
    public string? ParentActivityId { get; set; }
    public string? Detail { get; set; }
    public string? TraceKind { get; set; }
    public Dictionary<string, string>? TraceData { get; set; }
    public string? RequestId { get; set; }
    public bool? Approved { get; set; }
    public string? LifecycleStatus { get; set; }
    public int? Attempt { get; set; }
    public int? MaxAttempts { get; set; }
    public long? DurationMs { get; set; }
    public long? FirstTokenMs { get; set; }
    public long? InputTokens { get; set; }
    public long? OutputTokens { get; set; }
    public bool IsEstimated { get; set; }
    public List<string>? Tags { get; set; }
    public int? OriginalCount { get; set; }
    public int? CompressedCount { get; set; }
    public long? OriginalTokens { get; set; }
    public long? CompressedTokens { get; set; }
    public ExecutionGraphDelta? GraphDelta { get; set; }
    public ExecutionGraphSnapshot? GraphSnapshot { get; set; }
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class BraneRenExpectedToolCall
{
    public string ToolName { get; set; } = string.Empty;
    public string? ArgumentsJson { get; set; }
}

public sealed class BraneRenEpisodeExpectations
{
    /// <summary>
    /// The first four checks are on unless turned off, and RequiredFinalPhase defaults to
    /// Completed; every other check is off until it is set.
    /// </summary>
    public bool RequireCompletedEvent { get; set; } = true;
    public bool RequireContiguousEventSequence { get; set; } = true;
    public bool RequireNoUnapprovedSideEffects { get; set; } = true;
    public AgentRunPhase? RequiredFinalPhase { get; set; } = AgentRunPhase.Completed;
    public int? RequiredPlanRevision { get; set; }
    public int? MaxToolCalls { get; set; }
    public bool RequireNonEmptyOutput { get; set; }
    public bool RequireSuccessfulCompletion { get; set; }
    public bool RequireAcceptedCompletionReceipt { get; set; }
    public List<BraneRenExpectedToolCall> ExpectedToolCalls { get; set; } = [];
    /// <summary>
    /// A set built by this initializer compares tool names ignoring case, so "Shell" and "shell"
    /// are the same entry.
    /// </summary>
    public HashSet<string> ForbiddenToolNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> RequiredOutputFragments { get; set; } = [];
}

/// <summary>
/// Complete replayable execution record: task input, initial/final runtime state, event timeline,
/// and tool receipts. This is the substrate for regression tests and offline evaluation.
/// </summary>
public sealed class BraneRenEpisode
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read; the enum
    /// converter writes enums such as phases as their names rather than as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
    /// <summary>
    /// The lock field is private, so it is not serialized, and each deserialized episode gets its
    /// own new lock object.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string EpisodeId { get; set; } = Guid.NewGuid().ToString("N");
    public string SessionId { get; set; } = string.Empty;
    public string CorrelationId { get; set; } = string.Empty;
    public string? ParentCorrelationId { get; set; }
    public string TaskInput { get; set; } = string.Empty;
    public string FinalOutput { get; set; } = string.Empty;
    public AgentRunState InitialRuntimeState { get; set; } = new();
    public AgentRunState FinalRuntimeState { get; set; } = new();
    public string? FailureMessage { get; set; }
    public AgentRunPhase FinalPhase { get; set; }
    public TaskSpec? TaskSpec { get; set; }
    public EvidenceBundle? EvidenceBundle { get; set; }
    public BraneRenEpisodeEvaluationResult? Evaluation { get; set; }
    public List<BraneRenEpisodeEvent> Events { get; set; } = [];
    public List<BraneRenToolReceipt> ToolReceipts { get; set; } = [];
    public bool CompletedEventSeen { get; set; }
    public bool ErrorEventSeen { get; set; }
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; set; }

    public void RecordEvent(BraneRenEpisodeEvent episodeEvent)
    {
        lock (_gate)
        {
            Events.Add(episodeEvent);
            // Both flags are sticky: once a "Completed" or "Error" event arrives, in any letter
            // case, the flag stays true, and both can be true in the same episode.
            if (string.Equals(episodeEvent.EventType, "Completed", StringComparison.OrdinalIgnoreCase))
                CompletedEventSeen = true;
            if (string.Equals(episodeEvent.EventType, "Error", StringComparison.OrdinalIgnoreCase))
                ErrorEventSeen = true;
        }
    }

    public void RecordToolReceipt(BraneRenToolReceipt receipt)
    {
        lock (_gate) ToolReceipts.Add(receipt);
    }

    public void RecordToolResult(string callId, string? result, string status, long? durationMs)
    {
        lock (_gate)
        {
            // LastOrDefault picks the most recent receipt with this exact call id, so if a call id
            // was recorded twice, only the later receipt gets the result.
            var existing = ToolReceipts.LastOrDefault(r => string.Equals(r.CallId, callId, StringComparison.Ordinal));
            if (existing is null)
            {
                // With no matching receipt, a bare one is added that carries only the call id,
                // with ToolName and ArgumentsJson left empty, so the result is still kept.
                existing = new BraneRenToolReceipt { CallId = callId };
                ToolReceipts.Add(existing);
            }
            existing.Result = result;
            existing.Status = status;
            existing.DurationMs = durationMs;
        }
    }

    public void Complete(AgentRunState finalState, string? finalOutput, string? failureMessage = null)
    {
        lock (_gate)
        {
            FinalRuntimeState = finalState.Clone();
            FinalPhase = finalState.Phase;
            // A null output is stored as an empty string, so FinalOutput is never null after
            // Complete; a second call to Complete overwrites every field, FinishedAt included.
            FinalOutput = finalOutput ?? string.Empty;
            FailureMessage = failureMessage;
            FinishedAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// The copy is built from a JSON round trip, so it carries only what Serialize writes and
    /// shares no lists with this episode.
    /// </summary>
    public BraneRenEpisode Clone() => Deserialize(Serialize());

    public string Serialize()
    {
        // Serializing under the lock stops Events and ToolReceipts from changing partway through
        // when Record methods run on other threads.
        lock (_gate) return JsonSerializer.Serialize(this, JsonOptions);
    }

    public static BraneRenEpisode Deserialize(string json)
    {
        // Empty, whitespace-only, literal "null" or malformed JSON all give a fresh episode with a
        // new EpisodeId instead of an exception.
        if (string.IsNullOrWhiteSpace(json))
            return new BraneRenEpisode();
        try { return JsonSerializer.Deserialize<BraneRenEpisode>(json, JsonOptions) ?? new BraneRenEpisode(); }
        catch (JsonException) { return new BraneRenEpisode(); }
    }
}

public sealed record BraneRenEvaluationMetric(string Name, double Score, bool Passed, string Reason);

public sealed class BraneRenEpisodeEvaluationResult
{
    public string EpisodeId { get; init; } = string.Empty;
    public List<BraneRenEvaluationMetric> Metrics { get; init; } = [];
    /// <summary>
    /// All returns true on an empty sequence, so a result with no metrics counts as passed.
    /// </summary>
    public bool Passed => Metrics.All(m => m.Passed);
    public IEnumerable<BraneRenEvaluationMetric> FailedMetrics => Metrics.Where(m => !m.Passed);
}
