/*
 * Leader lease handle for a single owner. One call both acquires and renews the lease, and there
 * are also state and audit reads and a release that takes a reason.
 */
namespace BraneRen.Core.Evaluation;

public interface IBraneRenTraceLeaseProvider
{
    string OwnerId { get; }
    BraneRenTraceLeaderLeaseState AcquireOrRenew(CancellationToken cancellationToken = default);
    BraneRenTraceLeaderLeaseState ReadState();
    IReadOnlyList<BraneRenTraceLeaderLeaseAudit> ReadAudit();
    void Release(string reason = "released");
}
