/*
 * Checks a task's completion criteria against what a run produced: its success flag, its final
 * output, tool results, files under the working directory, and records in an evidence bundle.
 * Evaluate resolves each criterion to a verifier name and subject through ResolveVerifier, then
 * runs one check; an unknown verifier yields false rather than throwing. IsSatisfied is Evaluate
 * with the run assumed successful. CreateReceipt runs Evaluate over every criterion of the task,
 * appends one Check record per criterion to the caller's bundle, and folds the outcomes into a
 * receipt status and reason.
 */
using BraneRen.Core;

namespace BraneRen.Core.Agent;

/// <summary>
/// Deterministic assertions for model-independent task adapters.
///
/// Criteria use either an explicit verifier field or a "verifier:subject" Statement.
/// Only 'success', 'contains', 'output_contains', 'tool', 'tool_success', 'file_exists', 'file_contains',
/// 'authorized_path', 'command_success', and 'child_receipt' are accepted; any other verifier fails.
/// </summary>
public static class DefaultCompletionAssertions
{
    /// <summary>Returns whether the criterion has passing evidence.</summary>
    public static bool IsSatisfied(
        TaskSpec task,
        TaskCriterion criterion,
        IReadOnlyList<ToolResultPair> toolResults,
        string finalOutput,
        EvidenceBundle? evidence = null) =>
        Evaluate(task, criterion, toolResults, finalOutput, true, evidence).Success;

    /// <summary>Evaluates one criterion without exposing unbounded raw data.</summary>
    public static CompletionAssertionResult Evaluate(
        TaskSpec task,
        TaskCriterion criterion,
        IReadOnlyList<ToolResultPair> toolResults,
        string finalOutput,
        bool runSucceeded,
        EvidenceBundle? evidence = null)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(criterion);
        // A null tool list is treated as empty, so every tool-based verifier finds no match.
        var tools = toolResults ?? Array.Empty<ToolResultPair>();
        var (verifier, subject) = ResolveVerifier(criterion);
        // An explicit Subject, trimmed, wins over the subject parsed from Statement; for example
        // Subject "build" with Statement "tool_success:lint" checks for a tool named build.
        var normalizedSubject = string.IsNullOrWhiteSpace(criterion.Subject) ? subject : criterion.Subject.Trim();
        // The verifier names match exactly because ResolveVerifier has already trimmed and
        // lowercased the verifier.
        var success = verifier switch
        {
            "success" => runSucceeded,
            "contains" or "output_contains" => Contains(finalOutput, tools, normalizedSubject),
            "tool" or "tool_success" => tools.Any(t => t.IsSuccess && string.Equals(t.ToolName, normalizedSubject, StringComparison.OrdinalIgnoreCase)),
            "file_exists" => CheckFileExists(task, normalizedSubject),
            "file_contains" => CheckFileContains(task, normalizedSubject),
            "authorized_path" => task.Capabilities.AllowsWritePath(task.WorkingDirectory, normalizedSubject),
            "command_success" => evidence is not null && evidence.Records.Any(r => r.Success && r.Kind == EvidenceKind.Check && !string.Equals(r.Source, "default-completion-assertion", StringComparison.Ordinal) && (string.IsNullOrWhiteSpace(normalizedSubject) || string.Equals(r.Subject, normalizedSubject, StringComparison.OrdinalIgnoreCase))),
            "child_receipt" => evidence is not null && evidence.Records.Any(r => r.Success && r.Kind == EvidenceKind.ChildReceipt && (string.IsNullOrWhiteSpace(normalizedSubject) || string.Equals(r.Subject, normalizedSubject, StringComparison.OrdinalIgnoreCase))),
            _ => false
        };
        // The detail holds only the verifier name and, on failure, the subject, so a check record
        // never carries raw output or file text.
        var detail = success ? verifier + " assertion satisfied." : verifier + " assertion was not satisfied for '" + normalizedSubject + "'.";
        return new CompletionAssertionResult(success, verifier, normalizedSubject, detail);
    }

    /// <summary>
    /// Records every deterministic check as evidence and returns the resulting completion receipt.
    /// </summary>
    public static CompletionReceipt CreateReceipt(
        TaskSpec task,
        string attemptId,
        bool runSucceeded,
        string? finalOutput,
        IReadOnlyList<ToolResultPair> toolResults,
        EvidenceBundle evidence,
        string? failureMessage = null)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(evidence);
        task.Validate();
        var satisfied = new List<string>();
        var unsatisfied = new List<string>();
        var evidenceIds = new List<string>();
        foreach (var criterion in task.Criteria)
        {
            // A null final output is passed as empty, so contains checks then depend only on tool
            // results.
            var check = Evaluate(task, criterion, toolResults, finalOutput ?? string.Empty, runSucceeded, evidence);
            var checkRecord = new EvidenceRecord
            {
                Kind = EvidenceKind.Check,
                Source = "default-completion-assertion",
                Subject = criterion.Id,
                Detail = check.Detail,
                Success = check.Success
            };
            // Records go into the caller's bundle as each criterion is evaluated. A later
            // command_success criterion ignores these records because of their source, so
            // reordering criteria does not change its outcome.
            evidence.Add(checkRecord);
            evidenceIds.Add(checkRecord.EvidenceId);
            // An optional criterion that fails lands in neither list, so it never blocks
            // completion.
            if (check.Success) satisfied.Add(criterion.Id);
            else if (criterion.Required) unsatisfied.Add(criterion.Id);
        }
        // The status is Completed only when the run succeeded and no required criterion failed; a
        // successful run with a failing required criterion is Blocked, and a failed run is Failed
        // whatever its criteria.
        var success = runSucceeded && unsatisfied.Count == 0;
        var status = success
            ? CompletionStatus.Completed
            : runSucceeded ? CompletionStatus.Blocked : CompletionStatus.Failed;
        var receipt = new CompletionReceipt
        {
            TaskId = task.TaskId,
            TaskSpecDigest = task.Digest,
            AttemptId = attemptId,
            Status = status,
            SatisfiedCriteria = satisfied,
            UnsatisfiedCriteria = unsatisfied,
            EvidenceIds = evidenceIds
        };
        // A supplied failure message replaces the generated list of unsatisfied criterion ids, but
        // only on a receipt that did not succeed.
        receipt.Reason = success
            ? "All required completion assertions passed."
            : failureMessage ?? (unsatisfied.Count > 0
                ? "Required criteria not satisfied: " + string.Join(", ", unsatisfied) + "."
                : "The execution did not complete successfully.");
        return receipt;
    }

    private static (string Verifier, string Subject) ResolveVerifier(TaskCriterion criterion)
    {
        // This is null when Verifier is null; the blank check below replaces it before any use.
        var verifier = criterion.Verifier?.Trim().ToLowerInvariant();
        var statement = criterion.Statement?.Trim() ?? string.Empty;

        // If no explicit Verifier field, try parsing "verifier:subject" from Statement.
        if (string.IsNullOrWhiteSpace(verifier))
        {
            var colon = statement.IndexOf(':');
            // Only a colon after the first character splits: Statement "Contains: hello" yields
            // verifier "contains", while a statement with no colon, such as "success", becomes the
            // verifier in full.
            verifier = colon > 0 ? statement[..colon].Trim().ToLowerInvariant() : statement.ToLowerInvariant();
        }

        // Statement still may carry an embedded "verifier:" prefix even with an explicit Verifier field.
        var normalizedSubject = statement;
        var verifierLen = verifier.Length + 1; // include the ':'
        // With Statement "contains: hello" and verifier "contains", the prefix "contains:" is
        // dropped and the subject becomes "hello"; without a matching prefix the whole trimmed
        // Statement is the subject.
        if (normalizedSubject.StartsWith(verifier + ":", StringComparison.OrdinalIgnoreCase))
        {
            normalizedSubject = normalizedSubject[verifierLen..].Trim();
        }

        return (verifier, normalizedSubject);
    }

    private static bool Contains(string finalOutput, IReadOnlyList<ToolResultPair> tools, string subject)
    {
        // A blank subject is rejected outright, since every string contains the empty string.
        if (string.IsNullOrWhiteSpace(subject)) return false;
        // The && binds before ||, so either a non-blank final output containing the subject or any
        // successful tool result containing it is enough; failed tool results are ignored.
        return !string.IsNullOrWhiteSpace(finalOutput) && finalOutput.Contains(subject, StringComparison.OrdinalIgnoreCase)
            || tools.Any(t => t.IsSuccess && (t.ResultText?.Contains(subject, StringComparison.OrdinalIgnoreCase) ?? false));
    }

    private static bool CheckFileExists(TaskSpec task, string path)
    {
        // A path passes this gate if the capabilities allow writing to it or it resolves inside
        // the working directory; otherwise the check fails without touching the file system.
        if (!task.Capabilities.AllowsWritePath(task.WorkingDirectory, path) && !IsWithinRoot(task.WorkingDirectory, path)) return false;
        // Files and directories both satisfy the check.
        var full = ResolvePath(task.WorkingDirectory, path);
        return System.IO.File.Exists(full) || System.IO.Directory.Exists(full);
    }

    private static bool CheckFileContains(TaskSpec task, string value)
    {
        // The subject takes the form "path|text", split at the first bar only and trimmed, so
        // "notes.txt | done" looks for "done" in notes.txt, and the text itself may contain
        // further bars.
        var parts = value.Split('|', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !CheckFileExists(task, parts[0])) return false;

        try
        {
            // This text match is case-sensitive, unlike the output and tool result matches.
            return System.IO.File.ReadAllText(ResolvePath(task.WorkingDirectory, parts[0])).Contains(parts[1], StringComparison.Ordinal);
        }
        catch (System.IO.IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// A rooted path is used as given and a relative one is joined to the root; GetFullPath then
    /// collapses segments such as "..", so "../x" is compared after it leaves the root.
    /// </summary>
    private static string ResolvePath(string root, string path) =>
        System.IO.Path.GetFullPath(System.IO.Path.IsPathRooted(path) ? path : System.IO.Path.Combine(root, path));

    private static bool IsWithinRoot(string root, string path)
    {
        // The added separator keeps sibling directories out: with root "/work" the prefix is
        // "/work/", so "/workspace/a" fails while "/work/a" passes.
        var prefix = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        var full = ResolvePath(root, path);
        // The root directory itself also counts as within the root, and both comparisons ignore
        // case.
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || string.Equals(full, prefix.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Detached result of one completion verifier.</summary>
public sealed record CompletionAssertionResult(bool Success, string Verifier, string Subject, string Detail);
