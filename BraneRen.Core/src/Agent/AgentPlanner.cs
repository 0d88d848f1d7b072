/*
 * Holds the serializable state of an agent run: its phase, plan steps, token and round counters,
 * and recovery bookkeeping. AgentRunState round-trips through System.Text.Json with web defaults,
 * which means camelCase names and case-insensitive reading, and Clone makes a deep copy by
 * serializing and deserializing. AgentRecoveryState tracks the run, turn and checkpoints, updated
 * by MarkRunning while a run proceeds and by MarkTerminal when it ends.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraneRen.Core.Agent;

public sealed class PlanStepState
{
    public string StepId { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> DependsOn { get; set; } = [];
    public string CompletionCriteria { get; set; } = string.Empty;
    public List<string> CompletionEvidence { get; set; } = [];
    public PlanStepStatus Status { get; set; }
    public int Attempts { get; set; }
}

public sealed class AgentRunState
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public string RunId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string CorrelationId { get; set; } = string.Empty;
    public string? ParentCorrelationId { get; set; }
    public string Objective { get; set; } = string.Empty;
    public AgentRunPhase Phase { get; set; }
    public long AuthorityEpoch { get; set; }
    public int PlanRevision { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<PlanStepState> Steps { get; set; } = [];
    public string? RequestedModel { get; set; }
    public string? RequestedEffort { get; set; }
    public bool ForceContextCompaction { get; set; }
    public string? LastTransitionReason { get; set; }
    public long LastEventId { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalEstimatedInputTokens { get; set; }
    public int CompletedModelRounds { get; set; }
    public int CompletedToolRounds { get; set; }
    public AgentRecoveryState Recovery { get; set; } = new();

    /// <summary>
    /// Requires both a positive plan revision and at least one step.
    /// </summary>
    public bool HasPlan => PlanRevision > 0 && Steps.Count > 0;

    public string Serialize() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Blank input, a JSON null literal and any JsonException all yield a fresh default state
    /// rather than an error. Recovery is repaired afterwards because a payload with "recovery":
    /// null would otherwise leave it null.
    /// </summary>
    public static AgentRunState Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new AgentRunState();
        try
        {
            var state = JsonSerializer.Deserialize<AgentRunState>(json, JsonOptions) ?? new AgentRunState();
            state.Recovery ??= new AgentRecoveryState();
            return state;
        }
        catch (JsonException)
        {
            return new AgentRunState();
        }
    }

    /// <summary>
    /// The copy shares no lists or nested objects with the source, and every settable property,
    /// UpdatedAt and the counters included, is carried over rather than reset.
    /// </summary>
    public AgentRunState Clone() => Deserialize(Serialize());
}

public sealed class AgentRecoveryState
{
    private const int MaxCheckpointIds = 64;

    public string RunId { get; set; } = string.Empty;
    public string TurnId { get; set; } = string.Empty;
    public string EpisodeId { get; set; } = string.Empty;
    public string LastCheckpointId { get; set; } = string.Empty;
    public List<string> CheckpointIds { get; set; } = [];
    public string CompletionReceiptId { get; set; } = string.Empty;
    public bool RequiresHumanResume { get; set; }
    public AgentReplayPolicy ReplayPolicy { get; set; } = AgentReplayPolicy.HumanResume;
    public long LastTraceSequence { get; set; }
    public string Status { get; set; } = "idle";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Blank ids are ignored. A repeated id updates LastCheckpointId but keeps its original place
    /// in the list. Past 64 entries the oldest ones at the front are removed, so the 65th distinct
    /// id drops the first. LastTraceSequence only moves forward, so an older or default 0 sequence
    /// leaves it unchanged.
    /// </summary>
    public void RecordCheckpoint(string checkpointId, long traceSequence = 0)
    {
        if (string.IsNullOrWhiteSpace(checkpointId))
            return;
        LastCheckpointId = checkpointId;
        if (!CheckpointIds.Contains(checkpointId, StringComparer.Ordinal))
            CheckpointIds.Add(checkpointId);
        if (CheckpointIds.Count > MaxCheckpointIds)
            CheckpointIds.RemoveRange(0, CheckpointIds.Count - MaxCheckpointIds);
        LastTraceSequence = Math.Max(LastTraceSequence, traceSequence);
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Clears RequiresHumanResume; a null turnId keeps the previous TurnId, whereas a null runId
    /// becomes an empty string.
    /// </summary>
    public void MarkRunning(string runId, string? turnId = null)
    {
        RunId = runId ?? string.Empty;
        if (turnId is not null)
            TurnId = turnId;
        Status = "running";
        RequiresHumanResume = false;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Null strings are stored as empty strings, and the trace sequence moves only forward, as in
    /// RecordCheckpoint.
    /// </summary>
    public void MarkTerminal(string episodeId, string receiptId, string status,
        bool requiresHumanResume, AgentReplayPolicy replayPolicy, long traceSequence = 0)
    {
        EpisodeId = episodeId ?? string.Empty;
        CompletionReceiptId = receiptId ?? string.Empty;
        Status = status ?? string.Empty;
        RequiresHumanResume = requiresHumanResume;
        ReplayPolicy = replayPolicy;
        LastTraceSequence = Math.Max(LastTraceSequence, traceSequence);
        UpdatedAt = DateTimeOffset.UtcNow;
    }
}
