/*
 * Exposes the run state an async flow is executing under, through an async-local context set by
 * Push and restored when the returned scope is disposed. Push stores a clone, so later changes to
 * the caller's object do not show through Current. IsCurrentEpoch checks the live state from the
 * optional provider, falling back to the snapshot, so code can tell whether the run has
 * transitioned since the scope began.
 */
namespace BraneRen.Core.Agent;

public static class AgentRunExecutionScope
{
    private static readonly System.Threading.AsyncLocal<ExecutionContext?> CurrentContext = new();

    public static AgentRunState? Current => CurrentContext.Value?.Snapshot;
    public static long? CurrentEpoch => CurrentContext.Value?.Snapshot.AuthorityEpoch;

    public static IDisposable Push(AgentRunState state,
        Func<AgentRunState>? authoritativeStateProvider = null)
    {
        var previous = CurrentContext.Value;
        CurrentContext.Value = new ExecutionContext(state.Clone(), authoritativeStateProvider);
        return new Scope(previous);
    }

    /// <summary>
    /// Outside any scope the phase is null, which matches neither blocking phase, so side effects
    /// are allowed.
    /// </summary>
    public static bool AllowsSideEffects => CurrentContext.Value?.Snapshot.Phase is not
        (AgentRunPhase.AwaitingApproval or AgentRunPhase.Blocked);

    public static bool IsCurrentEpoch(long expectedEpoch)
    {
        var context = CurrentContext.Value;
        // Returns false outside a scope, whatever epoch is expected.
        if (context is null) return false;
        var current = context.AuthoritativeStateProvider?.Invoke() ?? context.Snapshot;
        return current.AuthorityEpoch == expectedEpoch;
    }

    private sealed record ExecutionContext(
        AgentRunState Snapshot,
        Func<AgentRunState>? AuthoritativeStateProvider);

    private sealed class Scope(ExecutionContext? previous) : IDisposable
    {
        public void Dispose() => CurrentContext.Value = previous;
    }
}
