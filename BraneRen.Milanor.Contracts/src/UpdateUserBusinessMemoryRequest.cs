/*
 * Request carrying memory settings, the full item list and the revision the caller expects.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record UpdateUserBusinessMemoryRequest(
    bool Enabled,
    bool AutoLearn,
    IReadOnlyList<BusinessMemoryInput> Items,
    long ExpectedRevision);
