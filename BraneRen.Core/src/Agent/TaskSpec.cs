/*
 * Defines the task contract and its fingerprint. TaskSpec holds the spec's identity, objective,
 * deliverables, criteria, protected paths, capability grant and budget. ComputeDigest serializes
 * an order-independent projection of these fields to JSON and hashes it with SHA-256. Validate
 * checks the required fields, then delegates to the capability grant and the budget, and finally
 * checks each deliverable and criterion.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraneRen.Core.Agent;

/// <summary>
/// User-authored work contract for one task.
///
/// This is intentionally independent from any Agent Session implementation. A
/// session request admits or rejects the spec, while the runtime executes it.
/// </summary>
public sealed class TaskSpec
{
    /// <summary>
    /// Web defaults give camelCase property names, and turning indentation off keeps the hashed
    /// JSON compact and stable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public string TaskId { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;
    public string Objective { get; init; } = string.Empty;
    public string WorkingDirectory { get; init; } = string.Empty;
    public int Revision { get; init; } = 1;
    public string? ParentTaskId { get; init; }
    public string? ParentRevisionDigest { get; init; }
    public List<TaskDeliverable> Deliverables { get; init; } = new();
    public List<TaskCriterion> Criteria { get; init; } = new();
    public List<string> ProtectedPaths { get; init; } = new();
    public CapabilityGrant Capabilities { get; init; } = new();
    public TaskBudget Budget { get; init; } = new();
    /// <summary>
    /// AcceptedAt is not part of ComputeDigest's projection, so two specs that differ only in
    /// acceptance time hash the same.
    /// </summary>
    public DateTimeOffset AcceptedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// This is recomputed on every read. Cache it if it is read in a loop.
    /// </summary>
    public string Digest => ComputeDigest();

    public string ComputeDigest()
    {
        // Anonymous-type properties serialize in the order they are declared. Lists are sorted
        // first, so reordering deliverables, criteria, paths, tools or hosts leaves the digest
        // unchanged. Adding, removing or reordering members here changes every digest.
        var normalized = new
        {
            TaskId,
            SessionId,
            ParentTaskId,
            Objective,
            WorkingDirectory,
            Revision,
            ParentRevisionDigest,
            Deliverables = Deliverables.OrderBy(x => x.Id, StringComparer.Ordinal).ToArray(),
            Criteria = Criteria.OrderBy(x => x.Id, StringComparer.Ordinal).ToArray(),
            ProtectedPaths = ProtectedPaths.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
            Capabilities = new
            {
                Capabilities.ReadOnly,
                AllowedTools = Capabilities.AllowedTools.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
                WritePaths = Capabilities.WritePaths.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
                AllowedNetworkHosts = Capabilities.AllowedNetworkHosts.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
                Capabilities.MaxParallelChildren,
                Capabilities.MaxRounds
            },
            Budget = new
            {
                Budget.MaxRounds,
                Budget.MaxInputTokens,
                Budget.MaxOutputTokens,
                MaxWallClockTicks = Budget.MaxWallClock?.Ticks
            }
        };

        var json = JsonSerializer.Serialize(normalized, JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        // Returns 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Rejects specifications that cannot be represented as a bounded contract.
    ///
    /// Callers are expected to invoke this only after accepting external data.
    /// </summary>
    public void Validate()
    {
        // The checks run in order, and the first one that fails throws InvalidOperationException.
        // Capabilities are checked against WorkingDirectory only after WorkingDirectory is known
        // to be non-blank.
        if (string.IsNullOrWhiteSpace(TaskId))
            throw new InvalidOperationException("TaskSpec.TaskId is required.");
        if (string.IsNullOrWhiteSpace(SessionId))
            throw new InvalidOperationException("TaskSpec.SessionId is required.");
        if (string.IsNullOrWhiteSpace(Objective))
            throw new InvalidOperationException("TaskSpec.Objective is required.");
        if (Revision <= 0)
            throw new InvalidOperationException("TaskSpec.Revision must be positive.");
        if (string.IsNullOrWhiteSpace(WorkingDirectory))
            throw new InvalidOperationException("TaskSpec.WorkingDirectory is required.");
        Capabilities.Validate(WorkingDirectory);
        Budget.Validate();
        // Only blank ids are rejected here. Duplicate ids pass this check.
        if (Deliverables.Any(x => string.IsNullOrWhiteSpace(x.Id)))
            throw new InvalidOperationException("Every TaskSpec deliverable requires an id.");
        if (Criteria.Any(x => string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Statement)))
            throw new InvalidOperationException("Every TaskSpec criterion requires an id and statement.");
    }
}

/// <summary>
/// Serialized whole into the digest, so every property here affects it.
/// </summary>
public sealed class TaskDeliverable
{
    public string Id { get; init; } = string.Empty;
    public string Kind { get; init; } = "artifact";
    public string Subject { get; init; } = string.Empty;
    public bool Required { get; init; } = true;
}

public sealed class TaskCriterion
{
    public string Id { get; init; } = string.Empty;
    public string Statement { get; init; } = string.Empty;
    public bool Required { get; init; } = true;
    public string Verifier { get; init; } = string.Empty;
    public string? Subject { get; init; }
}
