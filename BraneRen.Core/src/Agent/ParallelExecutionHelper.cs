/*
 * Runs a batch of tool calls concurrently under a parallelism cap, and merges several agent event
 * streams into one. ExecuteToolsInParallelAsync hands each call to ExecuteSingleToolAsync, which
 * finds the handler by function name, parses the JSON arguments and runs the handler through the
 * retry policy. A missing handler, bad arguments or a failure after retries becomes an error
 * string, so only cancellation escapes. Results come back paired with their call ids in input
 * order. MergeStreamsAsync copies each source into a shared channel and yields from it; the first
 * source failure ends the merged stream with that exception.
 */
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using BraneRen.Core.Entities;
using BraneRen.Core.Interfaces;

namespace BraneRen.Core.Agent;

/// <summary>
/// 并行执行辅助类
///
/// 用于在 Agent 循环中并行执行多个工具或子任务，提升整体效率。
/// </summary>
public static class ParallelExecutionHelper
{
    /// <summary>
    /// 并行执行多个工具
    /// </summary>
    /// <param name="toolCalls">工具调用列表</param>
    /// <param name="toolHandlers">工具处理器映射</param>
    /// <param name="context">Agent 上下文</param>
    /// <param name="maxParallelism">最大并行度（小于 1 时按 1 处理）</param>
    /// <param name="retryPolicy">重试策略</param>
    /// <param name="logger">日志记录器</param>
    /// <param name="ct">取消令牌</param>
    public static async Task<List<(string ToolCallId, string Result)>> ExecuteToolsInParallelAsync(
        IReadOnlyList<ToolCallInfo> toolCalls,
        IDictionary<string, IToolHandler> toolHandlers,
        AgentContext context,
        int maxParallelism,
        RetryPolicy retryPolicy,
        ILogger? logger,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(toolCalls);
        ArgumentNullException.ThrowIfNull(toolHandlers);
        ArgumentNullException.ThrowIfNull(context);

        // An empty batch returns a new empty list without touching any handler.
        if (toolCalls.Count == 0)
            return new List<(string, string)>();

        // A single call skips the semaphore and Task.Run and runs directly, but still comes back
        // as a one-element list.
        if (toolCalls.Count == 1)
        {
            // 单个工具，无需并行开销
            var tc = toolCalls[0];
            var result = await ExecuteSingleToolAsync(tc, toolHandlers, context, retryPolicy, logger, ct);
            return new List<(string, string)> { (tc.Id, result) };
        }

        // 每个工具包进 Task.Run，在线程池线程上执行，避免同步完成的工具串行化；
        // SemaphoreSlim 控制最大并行度，结果按原调用顺序写回。
        var semaphore = new SemaphoreSlim(Math.Max(1, maxParallelism));
        // Each task writes only its own index, so no lock is needed and order follows toolCalls,
        // not finish order: if calls A, B and C run and C finishes first, the result is still [A,
        // B, C].
        var results = new (string ToolCallId, string Result)[toolCalls.Count];

        await Task.WhenAll(toolCalls.Select((tc, index) => Task.Run(async () =>
        {
            // Waiting with ct means a cancelled batch throws OperationCanceledException from
            // waiting tasks, which surfaces through Task.WhenAll.
            await semaphore.WaitAsync(ct);
            try
            {
                var result = await ExecuteSingleToolAsync(tc, toolHandlers, context, retryPolicy, logger, ct);
                results[index] = (tc.Id, result);
            }
            finally
            {
                // Release sits in finally, and WaitAsync is outside the try, so a slot is freed
                // only if it was taken, even when the tool throws.
                semaphore.Release();
            }
        }, ct)).ToArray());

        return results.ToList();
    }

    /// <summary>
    /// 执行单个工具（带重试）
    /// </summary>
    private static async Task<string> ExecuteSingleToolAsync(
        ToolCallInfo toolCall,
        IDictionary<string, IToolHandler> toolHandlers,
        AgentContext context,
        RetryPolicy retryPolicy,
        ILogger? logger,
        CancellationToken ct)
    {
        // 查找处理器，未注册时返回错误结果
        if (!toolHandlers.TryGetValue(toolCall.Function.Name, out var handler))
        {
            logger?.LogWarning("No handler registered for tool '{ToolName}'", toolCall.Function.Name);
            // An unknown tool name yields an error string in that call's slot instead of throwing,
            // so the rest of the batch still runs.
            return ToolOutcome.Error($"No handler registered for tool '{toolCall.Function.Name}'");
        }

        // 解析参数（using 确保释放）
        JsonDocument parsed;
        try
        {
            // Null or empty argument text is parsed as an empty object rather than being treated
            // as malformed.
            parsed = string.IsNullOrEmpty(toolCall.Function.Arguments)
                ? JsonDocument.Parse("{}")
                : JsonDocument.Parse(toolCall.Function.Arguments);
        }
        catch (JsonException ex)
        {
            logger?.LogWarning(ex, "Invalid arguments for tool '{ToolName}'", toolCall.Function.Name);
            return ToolOutcome.Error($"Invalid arguments for tool '{toolCall.Function.Name}': {ex.Message}");
        }
        // The document is disposed when the method exits; because the retry call below is awaited
        // before returning, argsElement stays valid for every retry attempt.
        using var doc = parsed;

        // Malformed arguments give an error result instead of an exception, so one bad call does
        // not fail the whole batch.
        var argsElement = doc.RootElement;

        // 带重试执行
        try
        {
            return await retryPolicy.ExecuteWithRetryAsync(
                async () => await handler.ExecuteAsync(argsElement, context, ct),
                logger,
                $"Tool:{toolCall.Function.Name}",
                ct);
        }
        catch (OperationCanceledException)
        {
            // 协作式取消：向上传播，调用方决定如何处理
            throw;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Tool '{ToolName}' execution failed after retries", toolCall.Function.Name);
            // A failure that outlasts the retries becomes an execution error result for this call
            // only.
            return ToolOutcome.ExecutionError(ex.Message);
        }
    }

    /// <summary>
    /// 合并多个异步流的输出
    ///
    /// 用于将多个 Agent 的流式输出合并为单一流。
    /// 实现要点：
    /// 1. 每条流由一个转发 task 写入同一个 <see cref="System.Threading.Channels.Channel{T}"/>
    ///    （<see cref="UnboundedChannelOptions"/>，单读多写），消费端通过 <c>ReadAllAsync</c> 逐条 yield；
    /// 2. 异常透传 —— 任一流抛错时以该异常完成 channel，消费端在枚举时收到异常，
    ///    而不是把异常转成事件静默吞掉。
    /// </summary>
    public static async IAsyncEnumerable<AgentStreamEvent> MergeStreamsAsync(
        IEnumerable<IAsyncEnumerable<AgentStreamEvent>> streams,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Because this is an async iterator, the null check runs on the first MoveNextAsync, not
        // when the method is called.
        ArgumentNullException.ThrowIfNull(streams);

        // 单读多写：每条 stream 一个 producer task，一个 reader 串行 yield。
        var channel = Channel.CreateUnbounded<AgentStreamEvent>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });

        var streamList = streams.ToList();
        // With no sources, enumeration ends at once without yielding anything.
        if (streamList.Count == 0)
            yield break;

        // The linked source lets the finally below stop the copying tasks when the consumer stops
        // early, as well as when the caller cancels.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var cancellationToken = linkedCts.Token;

        // 单流转发 task：取消时静默结束；其它异常以该异常完成 channel。
        var tasks = streamList.Select(async stream =>
        {
            try
            {
                await foreach (var evt in stream.WithCancellation(cancellationToken))
                {
                    // Events from one stream keep their order; events from different streams
                    // interleave in arrival order.
                    await channel.Writer.WriteAsync(evt, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // 调用方取消 —— 不向上抛，消费端的 ReadAllAsync 自行感知取消
            }
            catch (Exception ex)
            {
                // 该流抛错：以异常完成 channel，消费端在 ReadAllAsync 中收到该异常
                try
                {
                    // If another stream has already completed the channel, TryComplete returns
                    // false, so only the first failure reaches the consumer.
                    channel.Writer.TryComplete(ex);
                }
                catch
                {
                    // 防御性吞掉，不影响其它转发 task
                }
            }
        }).ToArray();

        // 后台：全部转发完成后完成 channel 写端，让消费端 ReadAllAsync 自然终止。
        _ = Task.WhenAll(tasks)
            .ContinueWith(t => channel.Writer.TryComplete(),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);

        // 消费端：单线程 yield 所有事件。caller 取消时 ReadAllAsync 在 await 点被
        // 中断并抛 OperationCanceledException。
        try
        {
            // Enumeration ends normally once every copying task finishes and the channel
            // completes, ends with the stored exception if a source failed, and throws
            // OperationCanceledException if the token is cancelled.
            await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return evt;
            }
        }
        finally
        {
            // 消费端提前结束时停止所有转发 task
            linkedCts.Cancel();
        }
    }
}
