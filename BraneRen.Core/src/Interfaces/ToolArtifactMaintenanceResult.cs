/*
 * Immutable totals from one maintenance pass, with byte counts per tenant.
 */
using System.Collections.Generic;

namespace BraneRen.Core.Interfaces;

/// <summary>
/// Positional record: TenantBytes keeps the caller's dictionary reference.
/// </summary>
public sealed record ToolArtifactMaintenanceResult(
    int Scanned,
    int Deleted,
    long BytesDeleted,
    long RemainingBytes,
    IReadOnlyDictionary<string, long> TenantBytes
);
