using System.Collections.Concurrent;

namespace BraneRen.Core.Agent;

/// <summary>Async-local fail-closed authority for autonomous, non-interactive execution.</summary>
public static class UnattendedExecutionScope
{
    /// <summary>
    /// Non-user model turn that may reason about background task output but has no tools.
    /// </summary>
    public const string ResultReviewPipelineKey = "background-result-review";

    /// <summary>
    /// AsyncLocal flows into async work started after Enter. Changes made inside child flows do not
    /// flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<State?> Current = new();

    /// <summary>Whether the current async execution is unattended.</summary>
    public static bool IsUnattended => Current.Value is not null;

    /// <summary>Whether the current unattended execution is a no-tools result-review turn.</summary>
    public static bool IsResultReview => Current.Value?.IsResultReview == true;

    /// <summary>Tool names denied while the current scope is active.</summary>
    public static IReadOnlyList<string> DeniedTools => Current.Value?.Denied.Keys.Order(StringComparer.Ordinal).ToArray() ?? [];

    /// <summary>Enter a fail-closed unattended authority scope until disposal.</summary>
    /// <returns>Disposable restoring previous authority lexically.</returns>
    public static IDisposable Enter()
    {
        return Enter(isResultReview: false);
    }

    /// <summary>Enter a no-tools background result-review scope until disposal.</summary>
    /// <returns>Disposable restoring previous authority lexically.</returns>
    public static IDisposable EnterResultReview()
    {
        return Enter(isResultReview: true);
    }

    private static IDisposable Enter(bool isResultReview)
    {
        var previous = Current.Value;
        // Result review is sticky, so a nested Enter inside a review scope stays a review scope.
        // Each nested scope starts with an empty denied set.
        var state = new State(isResultReview || previous?.IsResultReview == true);
        Current.Value = state;
        return new Scope(state, previous);
    }

    /// <summary>Record a tool blocked by missing unattended-authority evidence.</summary>
    /// <param name="tool">Canonical tool name.</param>
    /// <param name="reason">Auditable denial reason.</param>
    public static void RecordDenied(string tool, string? reason = null)
    {
        var state = Current.Value;
        if (state is not null)
        {
            // The first reason per tool is kept. Outside any scope, nothing is recorded.
            state.Denied.TryAdd(tool, reason ?? (state.IsResultReview
                ? "后台结果复核轮次不执行工具。"
                : "无人值守任务仅允许已知的只读操作。"));
        }
    }

    private sealed class State
    {
        public State(bool isResultReview)
        {
            IsResultReview = isResultReview;
        }

        public bool IsResultReview { get; }

        public ConcurrentDictionary<string, string> Denied { get; } = new(StringComparer.Ordinal);
    }

    private sealed class Scope(State state, State? previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose acts. Previous authority is restored only while this scope is
            // still current, so disposing out of order cannot replace a newer inner scope.
            if (Interlocked.Exchange(ref _disposed, 1) == 0 && ReferenceEquals(Current.Value, state))
            {
                Current.Value = previous;
            }
        }
    }
}
