/*
 * Provides the current UTC time through an interface, so trace code can use a replaceable clock.
 */
namespace BraneRen.Core.Evaluation;

public interface IBraneRenTraceClock
{
    DateTimeOffset UtcNow { get; }
}
