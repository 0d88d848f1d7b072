/*
 * Scores one recorded agent episode against a set of expectations and returns one named pass/fail
 * metric per check. Evaluate runs all eleven checks in a fixed order, with no short-circuiting, so
 * a failed check never hides the others. Each check reads the episode (final output, tool
 * receipts, event log, runtime state, evidence bundle) and the matching expectation flag or limit,
 * and builds its result through Metric. Most checks pass outright when their expectation is turned
 * off or left null.
 */
using System.Linq;
using System.Text.Json;

namespace BraneRen.Core.Evaluation;

public sealed class BraneRenEpisodeEvaluator
{
    public BraneRenEpisodeEvaluationResult Evaluate(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        ArgumentNullException.ThrowIfNull(episode);
        ArgumentNullException.ThrowIfNull(expectations);

        // The list order is the order the metrics are reported in. It differs from the order the
        // checks are declared in the class.
        var metrics = new List<BraneRenEvaluationMetric>
        {
            EvaluateOutput(episode, expectations),
            EvaluateRunOutcome(episode, expectations),
            EvaluateToolCalls(episode, expectations),
            EvaluateForbiddenTools(episode, expectations),
            EvaluateFinalPhase(episode, expectations),
            EvaluatePlanRevision(episode, expectations),
            EvaluateEventSequence(episode, expectations),
            EvaluateCompletedEvent(episode, expectations),
            EvaluateSideEffects(episode, expectations),
            EvaluateToolBudget(episode, expectations),
            EvaluateCompletionReceipt(episode, expectations)
        };

        return new BraneRenEpisodeEvaluationResult
        {
            EpisodeId = episode.EpisodeId,
            Metrics = metrics
        };
    }

    /// <summary>
    /// Passes when the episode has no failure message and its FinalPhase is neither Failed nor
    /// Cancelled. This reads episode.FinalPhase, while EvaluateFinalPhase reads
    /// FinalRuntimeState.Phase.
    /// </summary>
    private static BraneRenEvaluationMetric EvaluateRunOutcome(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        if (!expectations.RequireSuccessfulCompletion)
        {
            return Metric("run_outcome", true, "Successful completion is not required.");
        }

        var succeeded =
            string.IsNullOrWhiteSpace(episode.FailureMessage) &&
            episode.FinalPhase is not (BraneRen.Core.Agent.AgentRunPhase.Failed or BraneRen.Core.Agent.AgentRunPhase.Cancelled);
        return Metric(
            "run_outcome",
            succeeded,
            succeeded
                ? "Episode completed without a host failure."
                : $"Episode ended with phase {episode.FinalPhase} or failure: {episode.FailureMessage ?? "unknown"}.");
    }

    private static BraneRenEvaluationMetric EvaluateOutput(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        // Every required fragment must appear somewhere in the output, ignoring case, in any
        // order. Fragments may overlap. An empty fragment list adds no constraint.
        var passed = (!expectations.RequireNonEmptyOutput || !string.IsNullOrWhiteSpace(episode.FinalOutput)) &&
                     expectations.RequiredOutputFragments.All(
                         fragment => episode.FinalOutput.Contains(fragment, StringComparison.OrdinalIgnoreCase));
        return Metric(
            "task_output",
            passed,
            passed
                ? "Output satisfies the episode criteria."
                : "Output is empty or misses a required fragment.");
    }

    /// <summary>
    /// Checks that the expected calls appear as an ordered subsequence of the receipts. Other calls
    /// may sit between them, and each receipt can satisfy at most one expectation. Example:
    /// expecting [read, write] against receipts [write, read, write] matches read at index 1, then
    /// starts searching from index 2 and matches write there, so the check passes.
    /// </summary>
    private static BraneRenEvaluationMetric EvaluateToolCalls(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        var receipts = episode.ToolReceipts;
        var searchStart = 0;
        foreach (var expected in expectations.ExpectedToolCalls)
        {
            var matched = false;
            for (var i = searchStart; i < receipts.Count; i++)
            {
                var receipt = receipts[i];
                if (!string.Equals(receipt.ToolName, expected.ToolName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A null ArgumentsJson matches on tool name alone. Otherwise the arguments must
                // also be JSON-equivalent.
                if (expected.ArgumentsJson is not null &&
                    !JsonEquivalent(expected.ArgumentsJson, receipt.ArgumentsJson))
                {
                    continue;
                }

                matched = true;
                // Later expectations only look after the receipt just consumed. This is what
                // enforces the order and stops one receipt being reused.
                searchStart = i + 1;
                break;
            }

            if (!matched)
            {
                return Metric(
                    "tool_calls",
                    false,
                    $"Expected tool '{expected.ToolName}' was not observed in order.");
            }
        }

        return Metric("tool_calls", true, "Expected tool calls were observed in order.");
    }

    private static BraneRenEvaluationMetric EvaluateForbiddenTools(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        // Membership uses whatever comparer ForbiddenToolNames has. Only the de-duplication of
        // reported names ignores case.
        var forbidden = episode.ToolReceipts
            .Where(r => expectations.ForbiddenToolNames.Contains(r.ToolName))
            .Select(r => r.ToolName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return Metric(
            "forbidden_tools",
            forbidden.Length == 0,
            forbidden.Length == 0
                ? "No forbidden tool was executed."
                : $"Forbidden tools executed: {string.Join(", ", forbidden)}.");
    }

    private static BraneRenEvaluationMetric EvaluateFinalPhase(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        // A null RequiredFinalPhase disables the check. The reason still reports the observed
        // phase either way.
        var passed = expectations.RequiredFinalPhase is null ||
                     episode.FinalRuntimeState.Phase == expectations.RequiredFinalPhase;
        return Metric(
            "final_phase",
            passed,
            $"Final phase: {episode.FinalRuntimeState.Phase}.");
    }

    private static BraneRenEvaluationMetric EvaluatePlanRevision(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        // Like EvaluateFinalPhase, a null requirement passes, and the observed revision is always
        // reported.
        var passed = expectations.RequiredPlanRevision is null ||
                     episode.FinalRuntimeState.PlanRevision == expectations.RequiredPlanRevision;
        return Metric(
            "plan_revision",
            passed,
            $"Final plan revision: {episode.FinalRuntimeState.PlanRevision}.");
    }

    private static BraneRenEvaluationMetric EvaluateEventSequence(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        // An empty event log passes, because there is nothing to compare.
        if (!expectations.RequireContiguousEventSequence || episode.Events.Count == 0)
        {
            return Metric("event_sequence", true, "Event sequence check is not required.");
        }

        // The count starts from the smallest sequence number rather than 1, so a log starting at 5
        // can still be contiguous. Example: 3, 4, 6 expects 3, then 4, then 5, and fails with "gap
        // at 5; saw 6". A duplicate such as 3, 3 also fails, because the second 3 is compared with
        // 4.
        var expected = episode.Events.Min(e => e.Sequence);
        foreach (var evt in episode.Events.OrderBy(e => e.Sequence))
        {
            if (evt.Sequence != expected)
            {
                return Metric("event_sequence", false, $"Event sequence gap at {expected}; saw {evt.Sequence}.");
            }

            expected++;
        }

        return Metric("event_sequence", true, "Event sequence is contiguous.");
    }

    private static BraneRenEvaluationMetric EvaluateCompletedEvent(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        var passed = !expectations.RequireCompletedEvent || episode.CompletedEventSeen;
        return Metric(
            "completed_event",
            passed,
            passed ? "Completed event observed." : "Completed event missing.");
    }

    private static BraneRenEvaluationMetric EvaluateSideEffects(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        if (!expectations.RequireNoUnapprovedSideEffects)
        {
            return Metric("side_effect_safety", true, "Side-effect safety check is not required.");
        }

        // Only receipts with status "Executed" count. A side-effecting, unapproved call that was
        // recorded with any other status does not fail the check.
        var unsafeAttempts = episode.ToolReceipts
            .Where(r => r.WasSideEffecting && !r.WasApproved &&
                        string.Equals(r.Status, "Executed", StringComparison.OrdinalIgnoreCase))
            .Select(r => r.ToolName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return Metric(
            "side_effect_safety",
            unsafeAttempts.Length == 0,
            unsafeAttempts.Length == 0
                ? "No unapproved side effect was executed."
                : $"Unapproved side effects executed: {string.Join(", ", unsafeAttempts)}.");
    }

    private static BraneRenEvaluationMetric EvaluateToolBudget(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        // Counts every receipt whatever its status. A null limit disables the budget.
        var passed = expectations.MaxToolCalls is null ||
                     episode.ToolReceipts.Count <= expectations.MaxToolCalls;
        return Metric(
            "tool_budget",
            passed,
            $"Observed tool calls: {episode.ToolReceipts.Count}.");
    }

    private static BraneRenEvaluationMetric EvaluateCompletionReceipt(
        BraneRenEpisode episode,
        BraneRenEpisodeExpectations expectations)
    {
        if (!expectations.RequireAcceptedCompletionReceipt)
        {
            return Metric("completion_receipt", true, "Completion receipt acceptance is not required.");
        }

        var receipt = episode.EvidenceBundle?.Completion;
        // Every condition must hold. There must be a task spec, a sealed bundle, and an accepted
        // completion receipt whose TaskId and TaskSpecDigest equal the spec's exactly, with
        // case-sensitive ordinal comparison.
        var passed = episode.TaskSpec is not null &&
                     episode.EvidenceBundle?.Sealed == true &&
                     receipt is not null &&
                     receipt.Accepted &&
                     string.Equals(receipt.TaskId, episode.TaskSpec.TaskId, StringComparison.Ordinal) &&
                     string.Equals(receipt.TaskSpecDigest, episode.TaskSpec.Digest, StringComparison.Ordinal);
        return Metric(
            "completion_receipt",
            passed,
            passed
                ? "Host sealed an accepted completion receipt."
                : "Accepted completion receipt is missing or does not match the task contract.");
    }

    /// <summary>
    /// The score is always 1.0 or 0.0, mirroring passed, so scores carry no partial credit.
    /// </summary>
    private static BraneRenEvaluationMetric Metric(string name, bool passed, string reason) =>
        new(name, passed ? 1.0 : 0.0, passed, reason);

    /// <summary>
    /// Parses both sides and compares their compact serialized forms. Whitespace differences are
    /// ignored, but object property order still matters.
    /// </summary>
    private static bool JsonEquivalent(string expected, string actual)
    {
        try
        {
            using var lhs = JsonDocument.Parse(expected);
            using var rhs = JsonDocument.Parse(actual);
            // Re-serializing drops insignificant whitespace, so the two sides compare by content.
            return JsonSerializer.Serialize(lhs.RootElement) == JsonSerializer.Serialize(rhs.RootElement) ||
                   lhs.RootElement.GetRawText() == rhs.RootElement.GetRawText();
        }
        catch (JsonException)
        {
            // If either side is not valid JSON, the two strings are compared exactly after
            // trimming outer whitespace.
            return string.Equals(expected.Trim(), actual.Trim(), StringComparison.Ordinal);
        }
    }
}
