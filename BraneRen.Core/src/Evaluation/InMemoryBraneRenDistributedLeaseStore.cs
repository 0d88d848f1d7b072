/*
 * Keeps lease values with absolute expiry times, per-key counters and bounded audit lists in three
 * dictionaries, all guarded by one lock. Expiry is checked against the system clock when values
 * are read, created or renewed. Expired values are removed only when Get comes across them.
 */
namespace BraneRen.Core.Evaluation;

/// <summary>
/// Thread-safe in-memory lease store with TTL enforcement.
/// </summary>
public sealed class InMemoryBraneRenDistributedLeaseStore : IBraneRenDistributedLeaseStore
{
    private readonly object _gate = new();
    /// <summary>
    /// The expiry is stored as an absolute time, computed as UtcNow plus the lifetime when the
    /// value is written.
    /// </summary>
    private readonly Dictionary<string, (string Value, DateTimeOffset ExpiresAtUtc)> _values =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _counters = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> _audits = new(StringComparer.Ordinal);

    public string? Get(string key)
    {
        lock (_gate)
        {
            if (!_values.TryGetValue(key, out var entry))
                return null;
            if (entry.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                _values.Remove(key);
                return null;
            }
            return entry.Value;
        }
    }

    public bool TryCreate(string key, string value, TimeSpan lifetime)
    {
        lock (_gate)
        {
            // Get takes the same lock again, which is allowed because Monitor locks are
            // re-entrant; Get also removes an expired entry, so the create can go ahead.
            if (Get(key) is not null)
                return false;
            _values[key] = (value, DateTimeOffset.UtcNow.Add(lifetime));
            return true;
        }
    }

    public bool TryRenew(string key, string expectedValue, string value, TimeSpan lifetime)
    {
        lock (_gate)
        {
            // A renewal fails when the key is missing, has expired, or holds a different string;
            // an expired entry is left in place here.
            if (!_values.TryGetValue(key, out var entry) ||
                entry.ExpiresAtUtc <= DateTimeOffset.UtcNow ||
                !string.Equals(entry.Value, expectedValue, StringComparison.Ordinal))
                return false;
            _values[key] = (value, DateTimeOffset.UtcNow.Add(lifetime));
            return true;
        }
    }

    public bool TryDelete(string key, string expectedValue)
    {
        lock (_gate)
        {
            // Delete does not check expiry, so an expired entry whose value matches is still
            // removed.
            if (!_values.TryGetValue(key, out var entry) ||
                !string.Equals(entry.Value, expectedValue, StringComparison.Ordinal))
                return false;
            _values.Remove(key);
            return true;
        }
    }

    public long Increment(string key)
    {
        // The first call for a key returns 1; counters never expire, so they keep rising across
        // leases.
        lock (_gate) return _counters[key] = _counters.GetValueOrDefault(key, 0) + 1;
    }

    public void AppendAudit(string key, string value, int maxEntries = 512)
    {
        lock (_gate)
        {
            if (!_audits.TryGetValue(key, out var values)) _audits[key] = values = [];
            values.Add(value);
            // The oldest entries are dropped first; with the default of 512, adding the 513th
            // entry removes the first.
            if (values.Count > maxEntries) values.RemoveRange(0, values.Count - maxEntries);
        }
    }

    public IReadOnlyList<string> ReadAudit(string key, int maxEntries = 512)
    {
        lock (_gate)
            return _audits.TryGetValue(key, out var values)
                ? values.TakeLast(Math.Max(0, maxEntries)).ToArray()
                : [];
    }
}
