/*
 * Contract for loading and updating an account profile; both calls return the profile content.
 */
namespace BraneRen.Core.Accounts;

public interface IAccountProfileClient
{
    Task<AccountProfileContent> GetAsync(CancellationToken ct = default);
    Task<AccountProfileContent> UpdateAsync(AccountProfileChange change, CancellationToken ct = default);
}
