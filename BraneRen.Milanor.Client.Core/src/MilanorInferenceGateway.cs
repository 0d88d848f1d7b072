using System.Text.Json;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Core;

/// <summary>
/// Runs desktop model calls through the Milanor service's desktop inference routes, so the model
/// route, its key and the token budget stay with the server. Each run is begun with a budget and a
/// deadline, completed any number of times within them, and closed.
/// </summary>
public sealed class MilanorInferenceGateway(MilanorApiClient api) : ILocalInferenceGateway
{
    public Task BeginRunAsync(string runId, string purpose, int tokenBudget, DateTimeOffset expiresAt, CancellationToken cancellationToken)
        => api.InvokeBusinessAsync(HttpMethod.Post, "api/milanor/desktop/inference/runs/begin",
            new { runId, purpose, tokenBudget, expiresAt }, null, cancellationToken);

    /// <summary>Returns the chat-completions answer of the configured model.</summary>
    public Task<JsonElement> CompleteAsync(string runId, string purpose, JsonElement payload, CancellationToken cancellationToken)
        => api.InvokeBusinessAsync(HttpMethod.Post, "api/milanor/desktop/inference/runs/complete",
            new { runId, purpose, payload }, null, cancellationToken);

    public Task CloseRunAsync(string runId, string purpose, CancellationToken cancellationToken)
        => api.CloseInferenceRunAsync(runId, purpose, cancellationToken);
}
