/*
 * Defines a metric snapshot and an alert rule, and publishes process-wide instruments under one
 * meter: three counters and a backup-age histogram. Each counter method adds one event tagged with
 * two dimensions, and listeners find the instruments by MeterName.
 */
using System.Diagnostics.Metrics;

namespace BraneRen.Core.Operations;

public sealed record ProductionMetricSnapshot(
    double ErrorRate,
    double P95LatencyMs,
    bool BackupFresh,
    bool AuditChainValid,
    bool QuotaExhausted,
    int HealthyNodes,
    int MinimumHealthyNodes);

public sealed record ProductionAlertRule(
    string RuleId,
    string Severity,
    double Threshold = 0,
    string Description = "");

public static class ProductionTelemetry
{
    public const string MeterName = "BraneRen.Production";
    /// <summary>
    /// The meter is created once, when the class is first used, and every instrument below hangs
    /// off it, so they share its name and version.
    /// </summary>
    private static readonly Meter Meter = new(MeterName, "1.0.0");
    private static readonly Counter<long> AuditEvents = Meter.CreateCounter<long>("production_audit_events_total");
    private static readonly Counter<long> AlertEvents = Meter.CreateCounter<long>("production_alerts_total");
    private static readonly Counter<long> QuotaDenials = Meter.CreateCounter<long>("production_quota_denials_total");
    /// <summary>
    /// The unit "s" marks recorded values as seconds, matching RecordBackupAge.
    /// </summary>
    private static readonly Histogram<double> BackupAge = Meter.CreateHistogram<double>("production_backup_age_seconds", "s");

    public static void RecordAudit(string action, string outcome)
        => AuditEvents.Add(1, new KeyValuePair<string, object?>("action", action), new KeyValuePair<string, object?>("outcome", outcome));

    public static void RecordAlert(string rule, string severity)
        => AlertEvents.Add(1, new KeyValuePair<string, object?>("rule", rule), new KeyValuePair<string, object?>("severity", severity));

    /// <summary>
    /// Tagging by tenant id creates a separate series for each distinct tenant.
    /// </summary>
    public static void RecordQuotaDenial(string tenantId, string reason)
        => QuotaDenials.Add(1, new KeyValuePair<string, object?>("tenant", tenantId), new KeyValuePair<string, object?>("reason", reason));

    public static void RecordBackupAge(TimeSpan age)
        => BackupAge.Record(Math.Max(0, age.TotalSeconds));
}
