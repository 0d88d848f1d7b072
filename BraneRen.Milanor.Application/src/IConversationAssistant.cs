/*
 * Declares one asynchronous call that takes a conversation analysis request and returns its
 * analysis response.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface IConversationAssistant
{
    Task<ConversationAnalysisResponse> AnalyzeAsync(
        ConversationAnalysisRequest request,
        CancellationToken cancellationToken);
}
