/*
 * Counter store keyed by string: increment within a window given in seconds, read the count, or
 * reset it.
 */
namespace BraneRen.Core.Interfaces;

public interface IRateLimitStore
{
    Task<long> IncrementAsync(string key, int windowSeconds);

    Task<long> GetCountAsync(string key);

    Task ResetAsync(string key);
}
