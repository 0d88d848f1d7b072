/*
 * Declares a local model run lifecycle in which a run opens with a token budget and expiry, then
 * completions and closing are keyed by run ID and purpose.
 */
using System.Text.Json;

namespace BraneRen.Milanor.Contracts;

/// <summary>Platform-owned Ollama bridge. Absence of a model is a normal programmatic state.</summary>
public interface ILocalInferenceGateway
{
    Task BeginRunAsync(
        string runId,
        string purpose,
        int tokenBudget,
        DateTimeOffset expiresAt,
        CancellationToken cancellationToken);

    Task<JsonElement> CompleteAsync(
        string runId,
        string purpose,
        JsonElement payload,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default body returns an already completed task, so implementers that skip this member do
    /// nothing on close.
    /// </summary>
    public Task CloseRunAsync(string runId, string purpose, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
