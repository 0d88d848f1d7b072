/*
 * Rebuilds an episode's outcome purely from its durable event log and checks it against the
 * snapshot the episode recorded. The first pass checks that the events were stored in strictly
 * increasing sequence order. The second pass walks the events sorted by sequence and folds them
 * into the output text, the completed and error flags, the latest phase, plan revision and
 * authority epoch, the tool results, and several trace record lists. Every mismatch or gap becomes
 * a text entry in ValidationErrors rather than an exception, and the state is valid only if that
 * list is empty.
 */
using System.Text;
using BraneRen.Core.Agent;

namespace BraneRen.Core.Evaluation;

/// <summary>
/// Immutable result of Replay. The collections hold the folded trace records in sequence order.
/// </summary>
public sealed class BraneRenEpisodeReplayState
{
    public long LastSequence { get; init; }
    public AgentRunPhase Phase { get; init; }
    public int PlanRevision { get; init; }
    public long AuthorityEpoch { get; init; }
    public string ReplayedOutput { get; init; } = string.Empty;
    public bool CompletedEventSeen { get; init; }
    public bool ErrorEventSeen { get; init; }
    /// <summary>
    /// Keyed by ToolCallId with ordinal comparison. A later result for the same id replaces the
    /// earlier one.
    /// </summary>
    public Dictionary<string, string> ToolResults { get; init; } = new(StringComparer.Ordinal);
    public List<string> CheckpointIds { get; init; } = [];
    public List<string> PolicyDecisions { get; init; } = [];
    public List<string> ApprovalResults { get; init; } = [];
    public List<string> LeaseLifecycle { get; init; } = [];
    public List<string> ChildReceiptIds { get; init; } = [];
    public List<string> ValidationErrors { get; init; } = [];
    public bool IsValid => ValidationErrors.Count == 0;
}

/// <summary>
/// Deterministically folds the durable event log and verifies that its outcome
/// agrees with the episode's observed final state.
/// </summary>
public static class BraneRenEpisodeReplayer
{
    public static BraneRenEpisodeReplayState Replay(BraneRenEpisode episode)
    {
        ArgumentNullException.ThrowIfNull(episode);

        var errors = new List<string>();
        var output = new StringBuilder();
        var toolResults = new Dictionary<string, string>(StringComparer.Ordinal);
        var expectedSequence = 1L;
        var lastSequence = 0L;
        // These start from the initial runtime state, so an empty log reports the initial phase,
        // revision and epoch, with LastSequence 0.
        var phase = episode.InitialRuntimeState.Phase;
        var planRevision = episode.InitialRuntimeState.PlanRevision;
        var authorityEpoch = episode.InitialRuntimeState.AuthorityEpoch;
        var completed = false;
        var error = false;
        var checkpointIds = new List<string>();
        var policyDecisions = new List<string>();
        var approvalResults = new List<string>();
        var leaseLifecycle = new List<string>();
        var childReceiptIds = new List<string>();

        // Detect out-of-order appends explicitly before folding.
        var previousObservedSequence = 0L;
        foreach (var evt in episode.Events)
        {
            // Catches both duplicates and backward steps in the stored order. The later, sorted
            // pass alone cannot see a reordering.
            if (evt.Sequence <= previousObservedSequence)
            {
                errors.Add($"event order is not strictly increasing at {evt.Sequence}");
            }

            previousObservedSequence = evt.Sequence;
        }

        foreach (var evt in episode.Events.OrderBy(item => item.Sequence))
        {
            // The sorted log must run 1, 2, 3 and so on. After a gap the expected value resyncs to
            // just past the event seen, so one gap gives one error. Example: 1, 2, 5, 6 reports
            // only "at 5; expected 3", and then 6 matches.
            if (evt.Sequence != expectedSequence)
            {
                errors.Add($"event sequence gap or reorder at {evt.Sequence}; expected {expectedSequence}");
                expectedSequence = evt.Sequence + 1;
            }
            else
            {
                expectedSequence++;
            }

            lastSequence = Math.Max(lastSequence, evt.Sequence);
            // Each event overwrites these values, so the final ones come from the highest-sequence
            // event. For tied sequence numbers, the stable sort keeps log order and the later
            // event wins.
            phase = evt.Phase;
            planRevision = evt.PlanRevision;
            authorityEpoch = evt.AuthorityEpoch;

            if (string.Equals(evt.EventType, "ContentDelta", StringComparison.OrdinalIgnoreCase))
            {
                output.Append(evt.Delta);
            }

            if (string.Equals(evt.EventType, "Completed", StringComparison.OrdinalIgnoreCase))
            {
                completed = true;
            }

            if (string.Equals(evt.EventType, "Error", StringComparison.OrdinalIgnoreCase))
            {
                error = true;
            }

            if (string.Equals(evt.EventType, "ToolResult", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(evt.ToolCallId))
            {
                // Error text takes precedence over the delta as the recorded result.
                toolResults[evt.ToolCallId!] = evt.ErrorMessage ?? evt.Delta ?? string.Empty;
            }

            // Events without trace data are still counted for output, flags and tool results
            // above. Only the trace folding below is skipped.
            if (evt.TraceData is null)
            {
                continue;
            }

            // Fold each durable record family in sequence order.
            switch (evt.TraceKind?.ToLowerInvariant())
            {
                case "checkpoint" when evt.TraceData.TryGetValue("checkpoint_id", out var checkpointId):
                    checkpointIds.Add(checkpointId);
                    break;
                case "policy" when evt.TraceData.TryGetValue("decision", out var decision):
                    policyDecisions.Add(decision);
                    break;
                case "approval" when evt.TraceData.TryGetValue("result", out var approvalResult):
                    approvalResults.Add(approvalResult);
                    break;
                case "lease" when evt.TraceData.TryGetValue("action", out var leaseAction):
                    leaseLifecycle.Add(leaseAction);
                    break;
                case "child_receipt" when evt.TraceData.TryGetValue("receipt_id", out var childReceiptId):
                    childReceiptIds.Add(childReceiptId);
                    break;
            }
        }

        if (episode.CompletedEventSeen != completed)
        {
            errors.Add("completed-event snapshot does not match replay");
        }

        if (episode.ErrorEventSeen != error)
        {
            errors.Add("error-event snapshot does not match replay");
        }

        // The snapshot output must equal the concatenated ContentDelta text exactly, including
        // case and whitespace.
        if (!string.Equals(episode.FinalOutput, output.ToString(), StringComparison.Ordinal))
        {
            errors.Add("final output does not match replayed content deltas");
        }

        // Skipped for an empty log, since the phase would then be the initial state rather than a
        // replayed one.
        if (episode.Events.Count > 0 && episode.FinalPhase != phase)
        {
            errors.Add("final phase does not match the last replayed event");
        }

        return new BraneRenEpisodeReplayState
        {
            LastSequence = lastSequence,
            Phase = phase,
            PlanRevision = planRevision,
            AuthorityEpoch = authorityEpoch,
            ReplayedOutput = output.ToString(),
            CompletedEventSeen = completed,
            ErrorEventSeen = error,
            ToolResults = toolResults,
            CheckpointIds = checkpointIds,
            PolicyDecisions = policyDecisions,
            ApprovalResults = approvalResults,
            LeaseLifecycle = leaseLifecycle,
            ChildReceiptIds = childReceiptIds,
            ValidationErrors = errors
        };
    }
}
