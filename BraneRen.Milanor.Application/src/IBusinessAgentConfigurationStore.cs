/*
 * Reads the business agent configuration as a snapshot, and saves a new one with the editor's id
 * and an optional expected revision, returning the snapshot that results.
 */
namespace BraneRen.Milanor.Application;

public interface IBusinessAgentConfigurationStore
{
    Task<BusinessAgentConfigurationSnapshot> GetAsync(CancellationToken cancellationToken);
    Task<BusinessAgentConfigurationSnapshot> SaveAsync(
        BusinessAgentConfiguration configuration,
        string updatedBy,
        int? expectedRevision,
        CancellationToken cancellationToken);
}
