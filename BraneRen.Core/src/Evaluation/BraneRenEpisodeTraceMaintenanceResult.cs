namespace BraneRen.Core.Evaluation;

/// <summary>Summary of a trace maintenance pass.</summary>
public sealed record BraneRenEpisodeTraceMaintenanceResult(
    int FilesScanned,
    int FilesDeleted,
    long BytesBefore,
    long BytesDeleted,
    long BytesAfter,
    int FilesCompacted = 0,
    int RecordsScanned = 0,
    int RecordsRemoved = 0,
    TimeSpan Duration = default,
    long BytesCompacted = 0,
    TimeSpan LockWait = default,
    int DeleteFailures = 0,
    int ActiveWriterConflicts = 0);
