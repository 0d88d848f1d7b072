/*
 * Grants a time-limited leadership lease to one owner at a time, with the lease state held in a
 * shared store under a prefix-derived key. AcquireOrRenew reads the current state and refuses when
 * another owner's unexpired lease is present. It then either creates a new lease that carries a
 * fresh fencing token from the store's counter, or renews its own lease by compare-and-swap
 * against the JSON it has just read. Rejections, acquisitions, renewals and releases are appended
 * as JSON audit records under a separate key, and ReadAudit parses them back. Release deletes the
 * state only when the stored value still matches what this owner read.
 */
using System.Text.Json;

namespace BraneRen.Core.Evaluation;

/// <summary>
/// Short-lived distributed leader lease using fenced state compare-and-swap.
/// </summary>
public sealed class DistributedBraneRenTraceLeaderLease : IBraneRenTraceLeaseProvider
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IBraneRenDistributedLeaseStore _store;
    private readonly string _stateKey;
    private readonly string _counterKey;
    private readonly string _auditKey;
    private readonly string _ownerId;
    private readonly TimeSpan _duration;
    private readonly IBraneRenTraceClock _clock;

    public DistributedBraneRenTraceLeaderLease(
        IBraneRenDistributedLeaseStore store,
        string keyPrefix,
        string ownerId,
        TimeSpan duration,
        IBraneRenTraceClock? clock = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        if (string.IsNullOrWhiteSpace(keyPrefix))
            throw new ArgumentException("Lease key prefix is required", nameof(keyPrefix));
        if (string.IsNullOrWhiteSpace(ownerId))
            throw new ArgumentException("Lease owner is required", nameof(ownerId));
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration));

        // Trailing colons are trimmed, so the prefixes "trace:" and "trace" both yield the keys
        // "trace:state", "trace:fencing" and "trace:audit".
        var prefix = keyPrefix.TrimEnd(':');
        _stateKey = prefix + ":state";
        _counterKey = prefix + ":fencing";
        _auditKey = prefix + ":audit";
        // The owner id is trimmed here, and every later owner check is an ordinal comparison
        // against this trimmed value.
        _ownerId = ownerId.Trim();
        _duration = duration;
        _clock = clock ?? new SystemBraneRenTraceClock();
    }

    public string OwnerId => _ownerId;
    public TimeSpan Duration => _duration;

    public BraneRenTraceLeaderLeaseState AcquireOrRenew(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var now = _clock.UtcNow;
        var current = ReadState();
        // A lease from another owner whose ExpiresAtUtc is at or before now counts as free, so
        // this owner goes on to take it over with a new lease.
        if (current is not null && current.ExpiresAtUtc > now &&
            !string.Equals(current.OwnerId, _ownerId, StringComparison.Ordinal))
        {
            AppendAudit(new("rejected", current.LeaseId, _ownerId, now, current.ExpiresAtUtc,
                "active lease owned by " + current.OwnerId, current.FencingToken));
            throw new BraneRenTraceLeaderLeaseConflictException(current);
        }

        // A renewal keeps the lease id, the first acquisition time and the fencing token, and only
        // moves the expiry to now plus the duration; with a 30 s duration, a renewal at t=10 s
        // sets expiry to t=40 s.
        var renewing = current is not null && string.Equals(current.OwnerId, _ownerId, StringComparison.Ordinal);
        var next = new BraneRenTraceLeaderLeaseState(
            renewing ? current!.LeaseId : Guid.NewGuid().ToString("N"),
            _ownerId,
            renewing ? current!.AcquiredAtUtc : now,
            now.Add(_duration),
            renewing ? current!.FencingToken : _store.Increment(_counterKey));
        var valueJson = JsonSerializer.Serialize(next, JsonOptions);
        // The expected value for the renewal is the read state serialized again with the same
        // options; the in-memory store compares it ordinally with the stored string.
        var acquired = renewing
            ? _store.TryRenew(_stateKey, JsonSerializer.Serialize(current, JsonOptions), valueJson, _duration)
            : _store.TryCreate(_stateKey, valueJson, _duration);
        // When the atomic step fails, a live lease held by someone else produces a conflict
        // exception carrying that state, and any other failure produces an IOException; neither
        // path writes an audit entry.
        if (!acquired)
        {
            var latest = ReadState();
            if (latest is not null && latest.ExpiresAtUtc > now)
                throw new BraneRenTraceLeaderLeaseConflictException(latest);
            throw new IOException("Distributed trace leader lease could not be acquired atomically.");
        }

        AppendAudit(new(renewing ? "renewed" : "acquired", next.LeaseId, next.OwnerId, now, next.ExpiresAtUtc,
            string.Empty, next.FencingToken));
        return next;
    }

    public BraneRenTraceLeaderLeaseState? ReadState()
    {
        var json = _store.Get(_stateKey);
        if (string.IsNullOrWhiteSpace(json))
            return null;
        // A stored value that cannot be parsed is treated the same as no lease.
        try { return JsonSerializer.Deserialize<BraneRenTraceLeaderLeaseState>(json, JsonOptions); }
        catch (JsonException) { return null; }
    }

    public IReadOnlyList<BraneRenTraceLeaderLeaseAudit> ReadAudit()
    {
        var audits = new List<BraneRenTraceLeaderLeaseAudit>();
        foreach (var json in _store.ReadAudit(_auditKey))
        {
            try
            {
                var audit = JsonSerializer.Deserialize<BraneRenTraceLeaderLeaseAudit>(json, JsonOptions);
                if (audit is not null) audits.Add(audit);
            }
            catch (JsonException) { }
        }
        return audits;
    }

    public void Release(string reason = "released")
    {
        var current = ReadState();
        // Only the current owner can release; for anyone else, and when no lease is stored, the
        // call does nothing.
        if (current is null || !string.Equals(current.OwnerId, _ownerId, StringComparison.Ordinal))
            return;
        var now = _clock.UtcNow;
        // The audit entry is written before the delete, and the result of TryDelete is not
        // checked.
        AppendAudit(new("released", current.LeaseId, current.OwnerId, now, current.ExpiresAtUtc, reason,
            current.FencingToken));
        _store.TryDelete(_stateKey, JsonSerializer.Serialize(current, JsonOptions));
    }

    private void AppendAudit(BraneRenTraceLeaderLeaseAudit audit)
        => _store.AppendAudit(_auditKey, JsonSerializer.Serialize(audit, JsonOptions));
}
