/*
 * Reads the current withdrawal policy configuration, reads it through a locking call, and tries a
 * save against an expected revision, with a bool for success.
 */
namespace BraneRen.Milanor.Application;

public interface IWithdrawalPolicyConfigurationStore
{
    Task<WithdrawalPolicyConfigurationRecord> GetAsync(CancellationToken cancellationToken);

    Task<WithdrawalPolicyConfigurationRecord> LockCurrentAsync(CancellationToken cancellationToken);

    Task<bool> TrySaveAsync(
        WithdrawalPolicyConfigurationRecord configuration,
        long expectedRevision,
        CancellationToken cancellationToken);
}
