/*
 * Keeps per-tenant quotas and live usage in memory and decides whether runs, token spending,
 * workspace bytes and plugin registrations fit each tenant's limits. Tenant ids are normalized
 * before every lookup, so quotas, usage and audit entries share one key space. Each tenant's
 * counters live in a lazily created UsageState, and its Gate lock guards every read-modify-write.
 * Callers pair TryReserveRun with ReleaseRun, which frees the slot and adds consumed tokens.
 * Decisions and releases are appended to an in-memory audit queue.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace BraneRen.Core.Governance;

public sealed record TenantUsage(
    int ActiveRuns,
    long InputTokens,
    long OutputTokens,
    long WorkspaceBytes,
    int PluginCount);

public sealed record TenantGovernanceDecision(
    bool Allowed,
    string Code,
    string Message,
    TenantUsage Usage,
    TenantQuota Quota);

public sealed record TenantAuditEvent(
    DateTimeOffset TimestampUtc,
    string TenantId,
    string SubjectId,
    string Action,
    bool Allowed,
    string Code,
    long InputTokens = 0,
    long OutputTokens = 0);

public sealed class TenantGovernanceService
{
    /// <summary>
    /// Explicit quotas keyed by normalized tenant id; tenants without an entry fall back to
    /// DefaultQuota.
    /// </summary>
    private readonly ConcurrentDictionary<string, TenantQuota> _quotas = new(StringComparer.Ordinal);
    /// <summary>
    /// One counter set per tenant, created on first touch by any read or write method.
    /// </summary>
    private readonly ConcurrentDictionary<string, UsageState> _usage = new(StringComparer.Ordinal);
    /// <summary>
    /// Append-only log; nothing in this class removes entries.
    /// </summary>
    private readonly ConcurrentQueue<TenantAuditEvent> _audit = new();

    public TenantGovernanceService(TenantQuota? defaultQuota = null)
    {
        // Defaults apply when no quota is supplied: 4 concurrent runs, 5M input and 2M output
        // tokens, 10 GiB of workspace (10*1024^3 bytes) and 100 plugins.
        DefaultQuota = defaultQuota ?? new TenantQuota(
            MaxConcurrentRuns: 4,
            MaxInputTokens: 5_000_000,
            MaxOutputTokens: 2_000_000,
            MaxWorkspaceBytes: 10L * 1024 * 1024 * 1024,
            MaxPluginCount: 100);
    }

    public TenantQuota DefaultQuota { get; }

    public void SetQuota(string tenantId, TenantQuota quota)
    {
        // Overwrites any earlier quota. Existing usage counters are kept and compared against the
        // new limits on the next check.
        _quotas[Normalize(tenantId)] = quota ?? throw new ArgumentNullException(nameof(quota));
    }

    public TenantQuota GetQuota(string tenantId)
    {
        return _quotas.GetValueOrDefault(Normalize(tenantId)) ?? DefaultQuota;
    }

    public TenantUsage GetUsage(string tenantId)
    {
        // Even a read creates the tenant's state, so the lock always has an object to guard.
        // Taking the snapshot under the lock keeps its fields consistent with each other.
        var state = _usage.GetOrAdd(Normalize(tenantId), _ => new UsageState());
        lock (state.Gate)
        {
            return state.ToUsage();
        }
    }

    /// <summary>
    /// The check and the increment happen under the same lock, so two concurrent callers cannot
    /// both take the last slot. For example, with MaxConcurrentRuns 4 and 4 active, a fifth call is
    /// refused and ActiveRuns stays 4.
    /// </summary>
    public TenantGovernanceDecision TryReserveRun(TenantIdentity identity)
    {
        var tenantId = Normalize(identity.TenantId);
        var quota = GetQuota(tenantId);
        var state = _usage.GetOrAdd(tenantId, _ => new UsageState());
        TenantUsage usage;
        string code;
        bool allowed;

        lock (state.Gate)
        {
            allowed = state.ActiveRuns < quota.MaxConcurrentRuns;
            if (allowed)
                state.ActiveRuns++;

            usage = state.ToUsage();
            code = allowed ? "reserved" : "concurrent_run_quota_exceeded";
        }

        // Auditing runs after the lock is released, using the decision values captured inside it.
        Audit(identity, "run.reserve", allowed, code);
        return new TenantGovernanceDecision(allowed, code, allowed ? "Tenant run slot reserved" : "Tenant concurrent-run quota exceeded", usage, quota);
    }

    /// <summary>
    /// ActiveRuns is clamped at zero, so an extra release cannot drive it negative. Negative token
    /// counts are ignored rather than subtracted, but the audit record still carries the raw values
    /// passed in.
    /// </summary>
    public void ReleaseRun(TenantIdentity identity, long inputTokens = 0, long outputTokens = 0)
    {
        var state = _usage.GetOrAdd(Normalize(identity.TenantId), _ => new UsageState());
        lock (state.Gate)
        {
            state.ActiveRuns = Math.Max(0, state.ActiveRuns - 1);
            state.InputTokens += Math.Max(0, inputTokens);
            state.OutputTokens += Math.Max(0, outputTokens);
        }

        Audit(identity, "run.release", true, "released", inputTokens, outputTokens);
    }

    /// <summary>
    /// Only tests whether the requested tokens would fit and reserves nothing; counters grow only
    /// when ReleaseRun reports consumption. For example, 4,900,000 used plus 200,000 requested
    /// exceeds the 5,000,000 default and is refused.
    /// </summary>
    public TenantGovernanceDecision CheckTokenBudget(TenantIdentity identity, long inputTokens, long outputTokens)
    {
        var quota = GetQuota(identity.TenantId);
        var usage = GetUsage(identity.TenantId);
        var allowed = usage.InputTokens + Math.Max(0, inputTokens) <= quota.MaxInputTokens &&
                      usage.OutputTokens + Math.Max(0, outputTokens) <= quota.MaxOutputTokens;
        var code = allowed ? "allowed" : "token_quota_exceeded";
        Audit(identity, "token.check", allowed, code, inputTokens, outputTokens);
        return new TenantGovernanceDecision(allowed, code, allowed ? "Token budget available" : "Tenant token quota exceeded", usage, quota);
    }

    /// <summary>
    /// Unlike the token check, a successful workspace check adds the bytes to the tenant's running
    /// total. A negative byte count always fails.
    /// </summary>
    public TenantGovernanceDecision CheckWorkspaceBytes(TenantIdentity identity, long bytes)
    {
        var quota = GetQuota(identity.TenantId);
        var state = _usage.GetOrAdd(Normalize(identity.TenantId), _ => new UsageState());
        TenantUsage usage;
        lock (state.Gate)
        {
            usage = state.ToUsage();
            // With a 10 GiB limit and 9 GiB used, a 1 GiB request lands exactly on the limit and
            // passes, while one byte more is refused.
            if (bytes >= 0 && usage.WorkspaceBytes + bytes <= quota.MaxWorkspaceBytes)
            {
                state.WorkspaceBytes += bytes;
                usage = state.ToUsage();
                Audit(identity, "workspace.reserve", true, "allowed");
                return new TenantGovernanceDecision(true, "allowed", "Workspace quota available", usage, quota);
            }
        }

        // Reached on any refusal; usage holds the snapshot taken before the failed request.
        Audit(identity, "workspace.reserve", false, "workspace_quota_exceeded");
        return new TenantGovernanceDecision(false, "workspace_quota_exceeded", "Tenant workspace quota exceeded", usage, quota);
    }

    public TenantGovernanceDecision RegisterPlugin(TenantIdentity identity)
    {
        var quota = GetQuota(identity.TenantId);
        var state = _usage.GetOrAdd(Normalize(identity.TenantId), _ => new UsageState());
        lock (state.Gate)
        {
            // Same check-then-increment under lock as run reservation. The plugin count only
            // grows, because nothing here decrements it.
            var allowed = state.PluginCount < quota.MaxPluginCount;
            if (allowed)
                state.PluginCount++;

            var usage = state.ToUsage();
            var code = allowed ? "allowed" : "plugin_quota_exceeded";
            Audit(identity, "plugin.register", allowed, code);
            return new TenantGovernanceDecision(allowed, code, allowed ? "Plugin quota available" : "Tenant plugin quota exceeded", usage, quota);
        }
    }

    /// <summary>
    /// A "*" entry in the identity's scopes grants every requested scope.
    /// </summary>
    public bool HasScope(TenantIdentity identity, string scope)
        => identity.Scopes.Contains(scope) || identity.Scopes.Contains("*");

    /// <summary>
    /// Enumerates a moment-in-time view of the concurrent queue. A null tenantId returns every
    /// event; otherwise events are matched against the normalized id, the same form Audit stores.
    /// </summary>
    public IReadOnlyList<TenantAuditEvent> AuditSnapshot(string? tenantId = null)
        => _audit.Where(item => tenantId is null || string.Equals(item.TenantId, Normalize(tenantId), StringComparison.Ordinal)).ToArray();

    private void Audit(TenantIdentity identity, string action, bool allowed, string code, long input = 0, long output = 0)
    {
        _audit.Enqueue(new TenantAuditEvent(
            DateTimeOffset.UtcNow,
            Normalize(identity.TenantId),
            identity.SubjectId,
            action,
            allowed,
            code,
            input,
            output));
    }

    /// <summary>
    /// Null or blank ids map to the shared "local" tenant, and " Acme " and "acme" resolve to the
    /// same key.
    /// </summary>
    private static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? "local" : value.Trim().ToLowerInvariant();

    /// <summary>
    /// Plain mutable fields, read and written by the service only while holding Gate.
    /// </summary>
    private sealed class UsageState
    {
        public object Gate { get; } = new();
        public int ActiveRuns;
        public long InputTokens;
        public long OutputTokens;
        public long WorkspaceBytes;
        public int PluginCount;

        public TenantUsage ToUsage()
            => new(ActiveRuns, InputTokens, OutputTokens, WorkspaceBytes, PluginCount);
    }
}
