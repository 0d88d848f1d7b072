/*
 * Keeps the chat history, an optional recall source and a token budget for recall in an
 * async-local slot, so each async flow sees the values pushed by its nearest enclosing scope. Push
 * installs a new context and returns a disposable that restores the previous one, so scopes must
 * be disposed in reverse order of pushing. Nested pushes with the same recall source share one
 * budget object, so inner scopes spend from the outer allowance.
 */
using System.Collections.Generic;
namespace BraneRen.Core.Agent;

public static class AgentHistoryScope
{
    private static readonly System.Threading.AsyncLocal<HistoryContext?> Context = new();
    public const string TranscriptTurnIdKey = "BraneRen.TranscriptTurnId";
    public const string TranscriptMessageIdKey = "BraneRen.TranscriptMessageId";
    public const string TranscriptFailedKey = "BraneRen.TranscriptFailed";
    public const string TranscriptSourceHashKey = "BraneRen.TranscriptSourceHash";

    /// <summary>
    /// Outside any scope Current is an empty list and RecallSource and Budget are null.
    /// </summary>
    public static IReadOnlyList<BraneRen.Core.Entities.ChatMessage> Current => Context.Value?.History ?? [];
    public static IConversationRecallSource? RecallSource => Context.Value?.Source;
    public static ConversationRecallBudget? Budget => Context.Value?.Budget;

    public static IDisposable Push(
        IReadOnlyList<BraneRen.Core.Entities.ChatMessage> history,
        IConversationRecallSource? recallSource = null,
        int recallBudgetTokens = 2000)
    {
        var previous = Context.Value;
        // The budget is reused only when the previous source is non-null and the very same
        // instance; then recallBudgetTokens is ignored. A different or null source starts a fresh
        // budget.
        var budget = previous?.Source is not null && ReferenceEquals(previous.Source, recallSource)
            ? previous.Budget
            : new ConversationRecallBudget(recallBudgetTokens);
        Context.Value = new HistoryContext(history, recallSource, budget);
        return new Scope(previous);
    }

    private sealed record HistoryContext(
        IReadOnlyList<BraneRen.Core.Entities.ChatMessage> History,
        IConversationRecallSource? Source,
        ConversationRecallBudget Budget);

    private sealed class Scope(HistoryContext? previous) : IDisposable
    {
        public void Dispose() => Context.Value = previous;
    }
}

public sealed class ConversationRecallBudget
{
    private int _remainingTokens;

    public ConversationRecallBudget(int tokens)
    {
        if (tokens < 0) throw new ArgumentOutOfRangeException(nameof(tokens));
        _remainingTokens = tokens;
    }

    public int RemainingTokens => Volatile.Read(ref _remainingTokens);

    /// <summary>
    /// Estimates one token per three UTF-8 bytes, rounded up: a 10-byte payload costs 4. The
    /// compare-exchange loop retries when another thread changed the balance between read and
    /// write, so concurrent spends cannot take it below zero. On refusal nothing is spent and
    /// remainingTokens reports the current balance.
    /// </summary>
    public bool TrySpend(string payload, out int remainingTokens)
    {
        var payloadBytes = System.Text.Encoding.UTF8.GetByteCount(payload);
        var estimatedTokens = payloadBytes / 3 + (payloadBytes % 3 == 0 ? 0 : 1);
        int observed;
        do
        {
            observed = RemainingTokens;
            remainingTokens = observed;
            if (estimatedTokens > observed)
                return false;
            remainingTokens = observed - estimatedTokens;
        }
        while (Interlocked.CompareExchange(ref _remainingTokens, remainingTokens, observed) != observed);
        return true;
    }
}
