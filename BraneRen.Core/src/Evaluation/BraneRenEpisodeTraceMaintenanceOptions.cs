namespace BraneRen.Core.Evaluation;

/// <summary>Retention policy for ignored episode trace files.</summary>
public sealed record BraneRenEpisodeTraceMaintenanceOptions(
    DateTimeOffset? RetainAfterUtc = null,
    long MaxBytes = 0,
    bool CompactRecords = false,
    IReadOnlyDictionary<string, DateTimeOffset>? RetainAfterByTenant = null,
    IReadOnlyDictionary<string, long>? MaxBytesByTenant = null);
