/*
 * Defines the data passed around one ReAct turn and the retry helpers for outside calls.
 * ReActTurnUsage totals token counts, and ReActTurnContext is a read-only snapshot of one round
 * holding its own cloned run state. RetryPolicy.ExecuteWithRetryAsync runs an action in a loop. It
 * retries only exceptions matching RetryableExceptions, waiting CalculateDelayMs between tries,
 * and it rethrows cancellation and every other failure. StepErrorConfig only holds per-step
 * settings.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace BraneRen.Core.Agent;

public sealed record ReActTurnUsage(
    long InputTokens,
    long OutputTokens,
    long EstimatedInputTokens,
    bool IsEstimated)
{
    /// <summary>
    /// Adds only the reported counts; EstimatedInputTokens is not part of the total.
    /// </summary>
    public long TotalTokens => InputTokens + OutputTokens;
}

public sealed class ReActTurnContext
{
    public ReActTurnContext(
        int roundIndex,
        int toolRoundIndex,
        IReadOnlyList<ChatMessage> requestMessages,
        IReadOnlyList<ChatResponseUpdate> updates,
        ReActTurnUsage usage,
        bool hasToolResult,
        bool hasFinalAssistantText,
        int toolCallCount,
        int toolResultCount,
        AgentRunState runtimeState,
        CancellationToken cancellationToken)
    {
        RoundIndex = roundIndex;
        ToolRoundIndex = toolRoundIndex;
        RequestMessages = requestMessages;
        Updates = updates;
        Usage = usage;
        HasToolResult = hasToolResult;
        HasFinalAssistantText = hasFinalAssistantText;
        ToolCallCount = toolCallCount;
        ToolResultCount = toolResultCount;
        // Keeps the result of Clone() instead of the caller's instance, so the context does not
        // share the live run-state object.
        RuntimeState = runtimeState.Clone();
        CancellationToken = cancellationToken;
    }

    public int RoundIndex { get; }
    public int ToolRoundIndex { get; }
    public IReadOnlyList<ChatMessage> RequestMessages { get; }
    public IReadOnlyList<ChatResponseUpdate> Updates { get; }
    public ReActTurnUsage Usage { get; }
    public bool HasToolResult { get; }
    public bool HasFinalAssistantText { get; }
    public int ToolCallCount { get; }
    public int ToolResultCount { get; }
    public AgentRunState RuntimeState { get; }
    public CancellationToken CancellationToken { get; }
}

/// <summary>
/// 重试策略：指数退避 + 抖动，用于包装易瞬变失败的外部调用（HTTP、LLM、IPC）
/// </summary>
public record RetryPolicy
{
    /// <summary>最大重试次数（首次调用不计入），默认 2</summary>
    public int MaxRetries { get; init; } = 2;

    /// <summary>初始退避毫秒数，默认 500</summary>
    public int InitialBackoffMs { get; init; } = 500;

    /// <summary>退避乘数（指数），默认 2.0</summary>
    public double BackoffMultiplier { get; init; } = 2.0;

    /// <summary>退避抖动 ±25%，默认开启</summary>
    public bool JitterEnabled { get; init; } = true;

    /// <summary>可重试的异常类型集合。</summary>
    public HashSet<Type> RetryableExceptions { get; init; } = new()
    {
        typeof(TimeoutException),
        typeof(HttpRequestException),
    };

    /// <summary>默认策略：2 次重试，500ms 初始退避，指数增长，抖动 ±25%</summary>
    public static RetryPolicy Default => new();

    /// <summary>无重试策略：直接执行，不捕获异常</summary>
    public static RetryPolicy NoRetry => new() { MaxRetries = 0 };

    /// <summary>
    /// 执行带重试的操作。仅重试可重试异常，其他异常直接抛出。
    /// </summary>
    public async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> action,
        Microsoft.Extensions.Logging.ILogger? logger,
        string operationName,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Counts retries already made; with MaxRetries 2 the action runs at most 3 times.
        int attempt = 0;

        while (true)
        {
            // Checked before every try, including the one after a backoff delay.
            ct.ThrowIfCancellationRequested();

            try
            {
                return await action();
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including its TaskCanceledException subtype, is never retried even
                // if its type is listed as retryable.
                throw; // 不重试取消操作
            }
            catch (Exception ex) when (attempt < MaxRetries && IsRetryable(ex))
            {
                // Reached only when the filter passes; once attempt equals MaxRetries or the
                // exception type is not retryable, the exception leaves the method unchanged.
                attempt++;
                int delayMs = CalculateDelayMs(attempt);

                logger?.LogWarning(ex,
                    "Operation '{OperationName}' failed (attempt {Attempt}/{MaxRetries}), retrying in {DelayMs}ms",
                    operationName, attempt, MaxRetries, delayMs);

                // The wait observes ct, so cancelling during backoff throws out of the method
                // instead of trying again.
                await Task.Delay(delayMs, ct);
            }
        }
    }

    private bool IsRetryable(Exception ex)
    {
        Type exType = ex.GetType();
        // Matches subclasses too, so any exception derived from HttpRequestException or
        // TimeoutException is retried.
        return RetryableExceptions.Any(t => t.IsAssignableFrom(exType));
    }

    private int CalculateDelayMs(int attempt)
    {
        // With the defaults: attempt 1 gives 500 ms, attempt 2 gives 1000 ms, attempt 3 gives 2000
        // ms, capped at 30000 ms. A negative InitialBackoffMs counts as 0.
        int baseMs = (int)Math.Min(
            Math.Max(0, InitialBackoffMs) * Math.Pow(BackoffMultiplier, attempt - 1),
            30_000); // 最大 30s

        if (JitterEnabled)
        {
            // ±25% 抖动
            double jitter = baseMs * 0.25;
            // Next's upper bound is exclusive, hence the +1. For baseMs 1000, jitter is 250 and
            // the result lies in 750..1250.
            baseMs += Random.Shared.Next((int)-jitter, (int)jitter + 1);
        }

        // Keeps the delay from going negative before it is passed to Task.Delay.
        return Math.Max(baseMs, 0);
    }
}

/// <summary>
/// 单步错误处理配置
/// </summary>
public record StepErrorConfig
{
    /// <summary>错误处理策略</summary>
    public StepErrorPolicy Policy { get; init; }

    /// <summary>最大尝试次数（Retry 策略关注），默认 3</summary>
    public int MaxAttempts { get; init; } = 3;

    /// <summary>重试间退避毫秒数，默认 1000</summary>
    public int BackoffMs { get; init; } = 1000;

    /// <summary>Fallback 替代步骤 ID（Fallback 策略关注）</summary>
    public string? FallbackStepId { get; init; }
}
