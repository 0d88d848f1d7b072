using BraneRen.Core.Entities;

namespace BraneRen.Core.Agent;

/// <summary>Deterministic conversation branch selection without provider or storage reads.</summary>
public static class ConversationBranch
{
    /// <summary>Returns messages through the target turn, excluding subsequent turns.</summary>
    /// <param name="messages">The ordered transcript for one conversation.</param>
    /// <param name="turnId">The target turn. Blank returns a copy of the whole transcript.</param>
    /// <returns>The retained transcript prefix.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="messages"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="turnId"/> is not present in the transcript.</exception>
    public static List<ChatMessage> ThroughTurn(
        IReadOnlyList<ChatMessage> messages,
        string turnId)
    {
        // A blank turn id still returns clones, so the caller never gets the parent's message
        // instances.
        ArgumentNullException.ThrowIfNull(messages);
        if (string.IsNullOrWhiteSpace(turnId))
        {
            return messages.Select(Clone).ToList();
        }

        var targetIndex = -1;
        // The loop never breaks, so the last message with the turn id wins. A turn with both a
        // user and an assistant message is kept whole, not cut after its first message.
        for (var i = 0; i < messages.Count; i++)
        {
            if (string.Equals(messages[i].TurnId, turnId, StringComparison.Ordinal))
            {
                targetIndex = i;
            }
        }

        if (targetIndex < 0)
        {
            throw new ArgumentException($"Turn '{turnId}' does not exist in the transcript.", nameof(turnId));
        }

        // Inclusive of the target: index 4 keeps messages 0 through 4.
        return messages.Take(targetIndex + 1).Select(Clone).ToList();
    }

    /// <summary>Creates an independent storage-boundary copy so a fork cannot mutate its parent transcript.</summary>
    public static ChatMessage Clone(ChatMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return new ChatMessage
        {
            MessageId = message.MessageId,
            TurnId = message.TurnId,
            Role = message.Role,
            MessageContent = message.MessageContent,
            CreatedAt = message.CreatedAt,
            AgentActionsJson = message.AgentActionsJson,
            ExecutionTraceJson = message.ExecutionTraceJson
        };
    }
}
