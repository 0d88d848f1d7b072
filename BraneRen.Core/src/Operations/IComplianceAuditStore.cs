/*
 * Contract for an audit store that appends compliance events, verifies its record chain and reads
 * records back, all asynchronously and cancellable.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraneRen.Core.Operations;

public interface IComplianceAuditStore
{
    Task<ComplianceAuditRecord> AppendAsync(
        ComplianceAuditEvent auditEvent,
        CancellationToken cancellationToken = default);

    Task<AuditChainVerificationResult> VerifyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Callers get at most maxRecords records, 1000 unless another count is given.
    /// </summary>
    Task<IReadOnlyList<ComplianceAuditRecord>> ReadAsync(
        int maxRecords = 1000,
        CancellationToken cancellationToken = default);
}
