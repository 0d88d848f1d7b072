/*
 * Checks whether a HITL request needs approval, and requests that approval asynchronously with a
 * bool result.
 */
using BraneRen.Core.Entities;

namespace BraneRen.Core.Interfaces;

public interface IHITLManager
{
    Task<bool> RequestApprovalAsync(HITLRequest request, CancellationToken ct = default);

    bool RequiresApproval(HITLRequest request);
}
