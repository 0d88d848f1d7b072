namespace BraneRen.Core.Evaluation;

/// <summary>Durable trace sink for episode execution records.</summary>
public interface IBraneRenEpisodeTraceStore
{
    /// <summary>Appends one trace record.</summary>
    void Append(BraneRenEpisodeTraceRecord record);

    /// <summary>Reads records for a correlation ID in append order.</summary>
    IReadOnlyList<BraneRenEpisodeTraceRecord> ReadByCorrelation(string correlationId);

    /// <summary>Reads records for an episode ID in append order.</summary>
    IReadOnlyList<BraneRenEpisodeTraceRecord> ReadByEpisode(string episodeId);

    /// <summary>Reads records for a session ID in append order.</summary>
    IReadOnlyList<BraneRenEpisodeTraceRecord> ReadBySession(string sessionId)
        => throw new NotSupportedException("This trace store does not expose session queries.");

    /// <summary>Reads records for a runtime run ID in append order.</summary>
    IReadOnlyList<BraneRenEpisodeTraceRecord> ReadByRun(string runId)
        => throw new NotSupportedException("This trace store does not expose run queries.");

    /// <summary>Reads records for an OpenTelemetry trace ID in append order.</summary>
    IReadOnlyList<BraneRenEpisodeTraceRecord> ReadByTraceId(string traceId)
        => throw new NotSupportedException("This trace store does not expose trace-id queries.");

    /// <summary>Reads store-level diagnostics, such as corrupt lines.</summary>
    IReadOnlyList<BraneRenEpisodeTraceDiagnostic> ReadDiagnostics()
        => throw new NotSupportedException("This trace store does not expose trace diagnostics.");

    /// <summary>Reads one paged correlation, episode, session, run, or trace-id result page.</summary>
    BraneRenEpisodeTracePage ReadPage(
        BraneRenEpisodeTraceQueryKind kind,
        string key,
        int limit,
        string? continuationToken = null,
        CancellationToken cancellationToken = default)
        => ReadPage(kind, key, limit, continuationToken, filter: null, cancellationToken);

    /// <summary>Reads one filtered paged correlation, episode, session, run, or trace-id result page.</summary>
    BraneRenEpisodeTracePage ReadPage(
        BraneRenEpisodeTraceQueryKind kind,
        string key,
        int limit,
        string? continuationToken,
        BraneRenEpisodeTraceFilter? filter,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("This trace store does not expose filtered paged trace queries.");

    /// <summary>
    /// Reads a trace page with a store-independent, authenticated continuation scope. The
    /// context is an opaque request envelope, not user prose, and must not be serialized into
    /// diagnostics, traces, metrics, or persistent continuation state.
    /// </summary>
    BraneRenEpisodeTracePage ReadPageSecured(
        BraneRenEpisodeTraceQueryKind kind,
        string key,
        int limit,
        string? continuationToken,
        BraneRenEpisodeTraceFilter? filter,
        BraneRenEpisodeTraceContinuationContext continuationContext,
        CancellationToken cancellationToken = default)
        => ReadPage(kind, key, limit, continuationToken, filter, cancellationToken);
}
