/*
 * Judges whether the newest backup manifest can support a recovery and returns an assessment whose
 * Code names the first check that failed. The checks run in order: missing, then stale, then
 * invalid, else ready; so a backup that is both stale and empty reports stale. The hash helper
 * produces a lowercase hex SHA-256 digest of a file's contents.
 */
using System.Security.Cryptography;

namespace BraneRen.Core.Operations;

public sealed record BackupArtifactManifest(
    string ArtifactId,
    string NodeId,
    DateTimeOffset CreatedAtUtc,
    string SourceKind,
    string Path,
    long Bytes,
    string Sha256,
    string PreviousArtifactId = "");

public sealed record DisasterRecoveryAssessment(
    bool Ready,
    string Code,
    string Message,
    TimeSpan? BackupAge,
    TimeSpan TargetRpo,
    TimeSpan TargetRto,
    string? ArtifactId = null);

public static class DisasterRecoveryPlanner
{
    public static DisasterRecoveryAssessment Assess(
        BackupArtifactManifest? latest,
        DisasterRecoveryPolicy policy,
        DateTimeOffset nowUtc)
    {
        if (latest is null)
            return new(false, "dr_backup_missing", "No disaster-recovery backup is available", null, policy.TargetRpo, policy.TargetRto);
        var age = nowUtc - latest.CreatedAtUtc;
        // A creation time later than nowUtc would give a negative age, so it is clamped; for
        // example, a backup stamped one minute ahead reports an age of zero.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        // The comparison is strictly greater, so an age exactly equal to the policy's effective
        // maximum still passes.
        if (age > policy.EffectiveMaximumBackupAge)
            return new(false, "dr_backup_stale", "The latest backup is older than the allowed RPO window", age, policy.TargetRpo, policy.TargetRto, latest.ArtifactId);
        // This fails even a fresh backup when its byte count is zero or less or its hash is blank;
        // the hash is only checked for presence here.
        if (latest.Bytes <= 0 || string.IsNullOrWhiteSpace(latest.Sha256))
            return new(false, "dr_backup_invalid", "The latest backup has no verifiable payload", age, policy.TargetRpo, policy.TargetRto, latest.ArtifactId);
        return new(true, "dr_ready", "A fresh, verifiable backup is available", age, policy.TargetRpo, policy.TargetRto, latest.ArtifactId);
    }

    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // HashData reads the stream to its end, and the 32-byte digest becomes 64 lowercase hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
