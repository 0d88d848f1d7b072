/*
 * Splits outbox access into a reader that lists records, optionally including processed ones, and
 * a writer that adds one record.
 */
namespace BraneRen.Milanor.Application;

public interface IOutboxReader
{
    Task<IReadOnlyList<OutboxRecord>> ListAsync(bool includeProcessed, CancellationToken cancellationToken);
}

public interface IOutboxWriter
{
    Task WriteAsync(OutboxRecord record, CancellationToken cancellationToken);
}
