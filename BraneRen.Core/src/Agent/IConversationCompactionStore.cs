/*
 * Store for a single session's compaction projection; SaveAsync reports its outcome as a bool.
 */
namespace BraneRen.Core.Agent;

public interface IConversationCompactionStore
{
    string SessionId { get; }
    Task<ConversationCompactionProjection> LoadAsync(CancellationToken cancellationToken);
    Task<bool> SaveAsync(ConversationCompactionProjection projection, CancellationToken cancellationToken);
}
