namespace BraneRen.Core.Evaluation;

/// <summary>
/// Aggregate accepted bytes and wall-clock span of canonical spool records.
/// </summary>
public sealed record BraneRenTraceTenantAccounting(
    long ByteLength,
    long RecordCount,
    DateTimeOffset? OldestRecordedAtUtc = null,
    DateTimeOffset? LatestRecordedAtUtc = null,
    DateTimeOffset? RetentionCursorUtc = null)
{
    /// <summary>Canonical records with their recorded timestamps.</summary>
    public List<BraneRenTraceTenantAccountingRow> Rows { get; init; } = [];
}

/// <summary>
/// Locates one record as ByteLength bytes at ByteOffset in the file at Path. The per-row length is
/// an int, while the aggregate is a long.
/// </summary>
public sealed record BraneRenTraceTenantAccountingRow(
    string Path,
    long ByteOffset,
    int ByteLength,
    DateTimeOffset RecordedAtUtc,
    string TraceId);
