/*
 * Holds one recorded episode event with its tenant, correlation, session, episode and run
 * identifiers, plus a sequence and checksum. Unless set, each new record gets the current schema
 * version, a fresh 32-character hex trace id and the UTC time of creation.
 */
namespace BraneRen.Core.Evaluation;

public sealed class BraneRenEpisodeTraceRecord
{
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string TraceId { get; init; } = Guid.NewGuid().ToString("N");
    public string TenantId { get; init; } = string.Empty;
    public string CorrelationId { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;
    public string EpisodeId { get; init; } = string.Empty;
    public string RunId { get; init; } = string.Empty;
    public string? ParentCorrelationId { get; init; }
    public DateTimeOffset RecordedAt { get; init; } = DateTimeOffset.UtcNow;
    public long Sequence { get; init; }
    public BraneRenEpisodeEvent Event { get; init; } = new();
    public string Checksum { get; init; } = string.Empty;
}
