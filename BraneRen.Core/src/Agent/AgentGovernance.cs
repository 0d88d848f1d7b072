/*
 * Declares the limits and records that govern an agent task: a capability grant that confines
 * tools, write paths, network hosts and round counts, a task budget, and the evidence records,
 * completion receipt and evidence bundle that document an attempt. Grants and budgets are checked
 * by their own Validate methods, which throw InvalidOperationException on the first broken rule.
 * Evidence is gathered into a bundle through Add and frozen by Seal. Seal attaches a receipt only
 * when its task, spec digest and attempt identifiers agree with the bundle's non-blank ones, and
 * after sealing both Add and Seal throw.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraneRen.Core.Agent;

/// <summary>
/// Write paths are resolved against the working directory before any comparison: relative entries
/// are combined with that root, and rooted ones are used as given.
/// </summary>
public sealed class CapabilityGrant
{
    public List<string> AllowedTools { get; init; } = [];
    public List<string> WritePaths { get; init; } = [];
    public List<string> AllowedNetworkHosts { get; init; } = [];
    public bool ReadOnly { get; init; }
    public int MaxParallelChildren { get; init; } = 1;
    public int MaxRounds { get; init; } = 10;

    /// <summary>
    /// Fails fast in a fixed order: working directory, positive counts, read-only with write paths,
    /// then each write path in turn. A rooted write path passes only if it still resolves under the
    /// working directory, so an absolute path elsewhere throws.
    /// </summary>
    public void Validate(string workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(workingDirectory))
            throw new InvalidOperationException("CapabilityGrant requires a working directory.");
        if (MaxParallelChildren <= 0)
            throw new InvalidOperationException("CapabilityGrant.MaxParallelChildren must be positive.");
        if (MaxRounds <= 0)
            throw new InvalidOperationException("CapabilityGrant.MaxRounds must be positive.");
        if (ReadOnly && WritePaths.Count > 0)
            throw new InvalidOperationException("A read-only grant cannot declare write paths.");

        // GetFullPath collapses ".." segments, so "src/../../x" under /repo resolves to /x and is
        // then rejected by IsWithin.
        string root = Path.GetFullPath(workingDirectory);
        foreach (string path in WritePaths)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("CapabilityGrant.WritePaths cannot contain empty paths.");
            string full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(root, path));
            if (!IsWithin(full, root))
                throw new InvalidOperationException(
                    $"Write path '{path}' escapes the working directory.");
        }
    }

    /// <summary>
    /// Returns false for a read-only grant, a blank path or any path outside the working directory.
    /// An empty WritePaths list grants the whole working directory; otherwise the candidate must
    /// equal or lie under a granted entry, resolved the same way. Example: root /repo and
    /// WritePaths ["src"] turn "src/a.cs" into /repo/src/a.cs, which starts with /repo/src/ and is
    /// allowed, while "docs/a.md" is refused.
    /// </summary>
    public bool AllowsWritePath(string workingDirectory, string path)
    {
        if (ReadOnly || string.IsNullOrWhiteSpace(path))
            return false;
        string root = Path.GetFullPath(workingDirectory);
        string candidate = Path.GetFullPath(Path.IsPathRooted(path)
            ? path
            : Path.Combine(root, path));
        if (!IsWithin(candidate, root))
            return false;
        if (WritePaths.Count == 0)
            return true;
        return WritePaths.Any(granted =>
        {
            string allowed = Path.GetFullPath(Path.IsPathRooted(granted)
                ? granted
                : Path.Combine(root, granted));
            // Matches when the candidate is a granted path or lies under one.
            return IsWithin(candidate, allowed);
        });
    }

    /// <summary>
    /// A path is within root when it equals root or starts with root plus one separator; the added
    /// separator keeps /repo-other from matching /repo. Trailing separators on root are trimmed
    /// first so none is doubled, and the comparison ignores case on every platform.
    /// </summary>
    private static bool IsWithin(string path, string root)
    {
        string normalizedRoot = root.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Zero token limits pass Validate, and MaxWallClock is checked only when it has a value.
/// </summary>
public sealed class TaskBudget
{
    public int MaxRounds { get; init; } = 25;
    public long MaxInputTokens { get; init; }
    public long MaxOutputTokens { get; init; }
    public TimeSpan? MaxWallClock { get; init; }

    public void Validate()
    {
        if (MaxRounds <= 0)
            throw new InvalidOperationException("TaskBudget.MaxRounds must be positive.");
        if (MaxInputTokens < 0 || MaxOutputTokens < 0)
            throw new InvalidOperationException("TaskBudget token budgets cannot be negative.");
        if (MaxWallClock is { } wallClock && wallClock <= TimeSpan.Zero)
            throw new InvalidOperationException("TaskBudget.MaxWallClock must be positive when supplied.");
    }
}

/// <summary>
/// Each new record gets a fresh 32-hex-digit id and a UTC creation time unless an initializer sets
/// them.
/// </summary>
public sealed class EvidenceRecord
{
    public string EvidenceId { get; init; } = Guid.NewGuid().ToString("N");
    public EvidenceKind Kind { get; init; }
    public string Source { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string? Digest { get; init; }
    public string? Detail { get; init; }
    public bool Success { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Status starts as Incomplete, so a receipt built without setting it is never Accepted.
/// </summary>
public sealed class CompletionReceipt
{
    public string ReceiptId { get; init; } = Guid.NewGuid().ToString("N");
    public string TaskId { get; init; } = string.Empty;
    public string TaskSpecDigest { get; init; } = string.Empty;
    public string AttemptId { get; init; } = string.Empty;
    public CompletionStatus Status { get; init; } = CompletionStatus.Incomplete;
    public List<string> SatisfiedCriteria { get; init; } = [];
    public List<string> UnsatisfiedCriteria { get; init; } = [];
    public List<string> EvidenceIds { get; init; } = [];
    public string? Reason { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Both conditions must hold: a Completed status with leftover unsatisfied criteria is still not
    /// accepted.
    /// </summary>
    public bool Accepted => Status == CompletionStatus.Completed && UnsatisfiedCriteria.Count == 0;
}

public sealed class EvidenceBundle
{
    public string BundleId { get; init; } = Guid.NewGuid().ToString("N");
    public string TaskId { get; init; } = string.Empty;
    public string TaskSpecDigest { get; init; } = string.Empty;
    public string AttemptId { get; init; } = string.Empty;
    public int TaskRevision { get; init; }
    public List<EvidenceRecord> Records { get; init; } = [];
    public CompletionReceipt? Completion { get; set; }

    /// <summary>
    /// Sealed and SealedAt have private setters; JsonInclude lets System.Text.Json still write and
    /// read them, so a sealed bundle stays sealed after a JSON round trip.
    /// </summary>
    [JsonInclude]
    public bool Sealed { get; private set; }

    [JsonInclude]
    public DateTimeOffset? SealedAt { get; private set; }

    public void Add(EvidenceRecord record)
    {
        // The sealed check runs before the null check, so a sealed bundle throws
        // InvalidOperationException even when given null.
        if (Sealed)
            throw new InvalidOperationException("An EvidenceBundle cannot be modified after sealing.");
        ArgumentNullException.ThrowIfNull(record);
        // A second Tool record with the same non-blank subject is dropped silently and the first
        // one kept. Blank subjects and other kinds are never deduplicated.
        if (record.Kind == EvidenceKind.Tool
            && !string.IsNullOrWhiteSpace(record.Subject)
            && Records.Any(existing => existing.Kind == EvidenceKind.Tool
                && string.Equals(existing.Subject, record.Subject, StringComparison.Ordinal)))
        {
            return;
        }
        Records.Add(record);
    }

    /// <summary>
    /// Each identity check is skipped when the bundle's own value is blank, so a bundle made
    /// without a TaskId accepts a receipt for any task. Nothing is written until every check
    /// passes, so a Seal that throws leaves the bundle open and can be retried.
    /// </summary>
    public CompletionReceipt Seal(CompletionReceipt completion)
    {
        if (Sealed)
            throw new InvalidOperationException("EvidenceBundle is already sealed.");
        ArgumentNullException.ThrowIfNull(completion);
        if (!string.IsNullOrWhiteSpace(TaskId)
            && !string.Equals(TaskId, completion.TaskId, StringComparison.Ordinal))
            throw new InvalidOperationException("CompletionReceipt.TaskId does not match the evidence bundle.");
        if (!string.IsNullOrWhiteSpace(TaskSpecDigest)
            && !string.Equals(TaskSpecDigest, completion.TaskSpecDigest, StringComparison.Ordinal))
            throw new InvalidOperationException("CompletionReceipt.TaskSpecDigest does not match the evidence bundle.");
        if (!string.IsNullOrWhiteSpace(AttemptId)
            && !string.Equals(AttemptId, completion.AttemptId, StringComparison.Ordinal))
            throw new InvalidOperationException("CompletionReceipt.AttemptId does not match the evidence bundle.");

        Completion = completion;
        Sealed = true;
        SealedAt = DateTimeOffset.UtcNow;
        // Returns the same receipt instance that was passed in and stored as Completion.
        return completion;
    }
}
