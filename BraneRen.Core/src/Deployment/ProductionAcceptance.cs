/*
 * Decides production acceptance from health, telemetry, audit, backup, quota and node-count
 * inputs. Evaluate turns each failed check into a blocking finding and accepts only when none is
 * blocking.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraneRen.Core.Deployment;

/// <summary>
/// 生产验收输入。
/// </summary>
public sealed record ProductionAcceptanceInput(
    bool ServiceHealthy,
    bool DependenciesHealthy,
    bool TelemetryConfigured,
    bool AuditChainValid,
    bool BackupFresh,
    bool QuotaPolicyConfigured,
    int HealthyNodes,
    int MinimumHealthyNodes,
    TimeSpan? BackupAge = null,
    TimeSpan? MaximumBackupAge = null);

/// <summary>
/// 验收失败项。
/// </summary>
public sealed record ProductionAcceptanceFinding(string Code, string Message, bool Blocking);

/// <summary>
/// 生产验收结果。
/// </summary>
public sealed record ProductionAcceptanceResult(
    bool Accepted,
    IReadOnlyList<ProductionAcceptanceFinding> Findings,
    DateTimeOffset EvaluatedAtUtc)
{
    /// <summary>
    /// Builds a new filtered array on every access; for results from Evaluate it is empty exactly
    /// when Accepted is true.
    /// </summary>
    public IReadOnlyList<ProductionAcceptanceFinding> BlockingFindings =>
        Findings.Where(finding => finding.Blocking).ToArray();
}

/// <summary>
/// 生产验收检查器。
/// </summary>
public static class ProductionAcceptanceChecker
{
    public static ProductionAcceptanceResult Evaluate(
        ProductionAcceptanceInput input,
        DateTimeOffset nowUtc)
    {
        var findings = new List<ProductionAcceptanceFinding>();

        Check(input.ServiceHealthy, "service_unhealthy", "Service health endpoint is not healthy", findings);
        Check(input.DependenciesHealthy, "dependencies_unhealthy", "A required dependency is not healthy", findings);
        Check(input.TelemetryConfigured, "telemetry_unconfigured", "OpenTelemetry/metrics export is not configured", findings);
        Check(input.AuditChainValid, "audit_chain_invalid", "Compliance audit chain is invalid", findings);
        Check(input.BackupFresh, "backup_not_fresh", "A fresh disaster-recovery backup is not available", findings);
        Check(input.QuotaPolicyConfigured, "quota_policy_missing", "No production quota policy is configured", findings);
        // A minimum of zero or below is raised to 1, so a minimum of 0 with 0 healthy nodes still
        // fails.
        Check(
            input.HealthyNodes >= Math.Max(1, input.MinimumHealthyNodes),
            "ha_quorum_unavailable",
            "Healthy node count is below the HA policy",
            findings);

        // This check runs only when both ages are given, and an age equal to the maximum passes. A
        // stale backup can also fail BackupFresh, which gives two findings.
        if (input.BackupAge is { } age && input.MaximumBackupAge is { } maximum && age > maximum)
        {
            findings.Add(new ProductionAcceptanceFinding(
                "backup_age_exceeded",
                "Backup age exceeds the configured maximum",
                true));
        }

        // All returns true on an empty list, so passing every check gives acceptance with no
        // findings.
        return new ProductionAcceptanceResult(
            findings.All(finding => !finding.Blocking),
            findings,
            nowUtc);
    }

    /// <summary>
    /// A true condition adds nothing; every finding this adds is blocking.
    /// </summary>
    private static void Check(
        bool condition,
        string code,
        string message,
        ICollection<ProductionAcceptanceFinding> findings)
    {
        if (!condition)
            findings.Add(new ProductionAcceptanceFinding(code, message, true));
    }
}
