using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BraneRen.Core.Entities;

namespace BraneRen.Core.Evaluation;

/// <summary>
/// Backend-neutral linearizable lease/audit contract. Implementations must atomically compare expected
/// values for updates so consensus or CAS race safety never depends on multi-key snapshot validation.
/// </summary>
public interface IBraneRenDistributedLeaseStore
{
    string? Get(string key);
    bool TryCreate(string key, string value, TimeSpan lifetime);
    /// <summary>
    /// TryRenew and TryDelete act only when the stored value still equals expectedValue, and that
    /// comparison must be atomic as the summary requires.
    /// </summary>
    bool TryRenew(string key, string expectedValue, string value, TimeSpan lifetime);
    bool TryDelete(string key, string expectedValue);
    long Increment(string key);
    void AppendAudit(string key, string value, int maxEntries = 512);
    IReadOnlyList<string> ReadAudit(string key, int maxEntries = 512);
}
