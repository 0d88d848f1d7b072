/*
 * Reads the withdrawal policy configuration and updates it from a request for an actor under an
 * operation context, returning the configuration response in both cases.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface IWithdrawalPolicyConfigurationService
{
    Task<WithdrawalPolicyConfigurationResponse> GetAsync(CancellationToken cancellationToken);
    Task<WithdrawalPolicyConfigurationResponse> UpdateAsync(
        string actorId,
        UpdateWithdrawalPolicyConfigurationRequest request,
        OperationContext context,
        CancellationToken cancellationToken);
}
