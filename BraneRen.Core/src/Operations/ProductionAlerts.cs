/*
 * Checks a metrics snapshot against a sequence of alert rules and returns one alert for each rule
 * that triggers, in rule order. Each rule is matched by its RuleId to a fixed check, and an
 * unknown id never triggers. Each triggered rule is also reported to telemetry.
 */
namespace BraneRen.Core.Operations;

public sealed record ProductionAlert(
    string RuleId,
    string Severity,
    string Message,
    double ObservedValue,
    double Threshold);

public static class ProductionAlertEvaluator
{
    public static IReadOnlyList<ProductionAlert> Evaluate(
        ProductionMetricSnapshot snapshot,
        IEnumerable<ProductionAlertRule> rules)
    {
        var alerts = new List<ProductionAlert>();
        foreach (var rule in rules)
        {
            (bool triggered, double value, string message) = rule.RuleId switch
            {
                "error-rate" => (snapshot.ErrorRate > rule.Threshold, snapshot.ErrorRate, "Error rate exceeded the production threshold"),
                "p95-latency" => (snapshot.P95LatencyMs > rule.Threshold, snapshot.P95LatencyMs, "P95 latency exceeded the production threshold"),
                "backup-stale" => (!snapshot.BackupFresh, 1, "No fresh disaster-recovery backup is available"),
                "audit-chain-invalid" => (!snapshot.AuditChainValid, 1, "Compliance audit chain verification failed"),
                "quota-exhausted" => (snapshot.QuotaExhausted, 1, "A production quota is exhausted"),
                "ha-quorum" => (snapshot.HealthyNodes < snapshot.MinimumHealthyNodes, snapshot.HealthyNodes, "Healthy node quorum is below policy"),
                _ => (false, 0, string.Empty)
            };
            if (!triggered)
            {
                continue;
            }

            ProductionTelemetry.RecordAlert(rule.RuleId, rule.Severity);
            alerts.Add(new(rule.RuleId, rule.Severity, message, value, rule.Threshold));
        }

        return alerts;
    }
}
