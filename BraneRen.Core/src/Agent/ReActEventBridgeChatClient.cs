/*
 * Wraps an inner chat client so that each streamed model round is also reported as
 * AgentStreamEvent records on one unbounded channel, which a separate consumer drains through
 * EventReader. GetStreamingResponseAsync opens a round and, for every provider update, sums token
 * usage and turns reasoning, text, tool calls and tool results into events before passing the
 * update on. It then closes the round as committed or discarded. Tool calls are remembered by call
 * id across rounds, so later result events can show the tool name and arguments. The Publish
 * methods and Complete write to the same channel, so their events are ordered with the streamed
 * ones.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.AI;
using BraneRen.Core.Entities;
using BraneRen.Core.Interfaces;
using ChatMessage = Microsoft.Extensions.AI.ChatMessage;

namespace BraneRen.Core.Agent;

/// <summary>
/// IChatClient 装饰器：拦截流式响应，将 ReAct 循环的工具调用和推理内容
/// 转换为 AgentStreamEvent 事件并写入 Channel，使前端能看到智能体的执行步骤。
///
/// 使用方式：
///   var bridge = new ReActEventBridgeChatClient(baseClient, "Doc Generation");
///   _ = Task.Run(async () => { await foreach (var u in bridge.GetStreamingResponseAsync(...)) {} });
///   await foreach (var evt in bridge.EventReader.ReadAllAsync()) { ... }
/// </summary>
public sealed class ReActEventBridgeChatClient : DelegatingChatClient
{
    /// <summary>
    /// Agent and node identity copied unchanged into every event this instance writes, so a
    /// consumer can attribute each event to its graph node.
    /// </summary>
    private readonly string _agentName;
    private readonly string? _nodeId;
    private readonly string? _parentNodeId;
    private readonly string? _nodeType;
    /// <summary>
    /// Unbounded, so TryWrite fails only after Complete; events written after that are silently
    /// dropped.
    /// </summary>
    private readonly Channel<AgentStreamEvent> _channel = Channel.CreateUnbounded<AgentStreamEvent>();

    /// <summary>跟踪 CallId → (FunctionName, JsonArgs)，用于结果事件中还原工具名和参数。</summary>
    private readonly Dictionary<string, (string Name, string ArgsJson)> _callIdToName
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Most recently recorded tool call, used by CreateToolResultEvent when a result's call id is
    /// not in _callIdToName.
    /// </summary>
    private string? _lastToolName;
    private string? _lastToolArgs;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public ReActEventBridgeChatClient(
        IChatClient innerClient,
        string agentName,
        string? nodeId = null,
        string? parentNodeId = null,
        string? nodeType = null) : base(innerClient)
    {
        _agentName = agentName;
        _nodeId = nodeId;
        _parentNodeId = parentNodeId;
        _nodeType = nodeType;
    }

    /// <summary>读取端：消费 Agent 产生的所有事件。</summary>
    public ChannelReader<AgentStreamEvent> EventReader => _channel.Reader;

    /// <summary>
    /// When enabled, provider <see cref="TextContent"/> is not streamed as intermediate
    /// AgentContent: only reasoning/tool-call/tool-result events are emitted live, and the
    /// final text is held back so that a verified reply can be republished via
    /// <see cref="PublishBufferedReply"/>.
    ///
    /// Set this ONLY when an outer decorator actually re-publishes each healthy round's reply via
    /// <see cref="PublishBufferedReply"/>; otherwise the provider text is never published.
    /// </summary>
    public bool BufferProviderText { get; set; }

    /// <summary>Publish an event that frames an already verified final reply.</summary>
    public void PublishBufferedReply(string text)
    {
        // Empty replies produce no event; a null text throws NullReferenceException here.
        if (text.Length == 0) return;
        PublishLifecycleEvent(new AgentStreamEvent
        {
            EventType = AgentStreamEventType.AgentContent,
            AgentName = _agentName,
            NodeId = _nodeId,
            ParentNodeId = _parentNodeId,
            NodeType = _nodeType,
            Content = text,
            TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>Publish a turn lifecycle event through the same ordered event stream.</summary>
    public void PublishLifecycleEvent(AgentStreamEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        // The event is written as given: no timestamp, attempt or node fields are filled in,
        // unlike events built in EmitStreamEvents.
        _channel.Writer.TryWrite(evt);
    }

    /// <summary>Publish the start of one ReAct step (model round) of the run.</summary>
    public Task PublishStepStartAsync(int step)
    {
        // The step number travels in Attempt, so a consumer can match TurnStarted to a ReAct step
        // rather than to a model round id.
        PublishLifecycleEvent(new AgentStreamEvent
        {
            EventType = AgentStreamEventType.TurnStarted,
            AgentName = _agentName,
            NodeId = _nodeId,
            ParentNodeId = _parentNodeId,
            NodeType = _nodeType,
            Attempt = step,
            TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        // The work is synchronous; the Task return only fits async callers.
        return Task.CompletedTask;
    }

    /// <summary>
    /// TryComplete is harmless to repeat; once called, EventReader.ReadAllAsync ends after the
    /// buffered events are read, and later writes are lost.
    /// </summary>
    public void Complete() => _channel.Writer.TryComplete();

    // ── IChatClient 拦截 ──────────────────────────────────────────

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var roundInputTokens = 0L;
        var roundOutputTokens = 0L;
        var completeEmitted = false;
        var lifecycleClosed = false;
        // One id per call of GetStreamingResponseAsync, used as both ActivityId and AttemptId so
        // all events of this round can be grouped, e.g. "Doc Generation:3f2a…".
        var roundId = $"{_agentName}:{Guid.NewGuid():N}";
        var roundStopwatch = System.Diagnostics.Stopwatch.StartNew();
        long? firstTokenMs = null;
        // Written before the inner stream is requested, so ModelRoundStarted always precedes any
        // event of the round, even if the inner call throws at once.
        _channel.Writer.TryWrite(new AgentStreamEvent
        {
            EventType = AgentStreamEventType.ModelRoundStarted,
            AgentName = _agentName,
            NodeId = _nodeId,
            ParentNodeId = _parentNodeId,
            NodeType = _nodeType,
            ActivityId = roundId,
            AttemptId = roundId,
            TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        try
        {
            // Events for each update are written before the update is yielded, so the event stream
            // never lags behind what the caller has received.
            await foreach (var update in base.GetStreamingResponseAsync(messages, options, cancellationToken)
                               .ConfigureAwait(false))
            {
                // Runs before EmitStreamEvents so a terminal event raised by this same update
                // already includes this update's token counts.
                AccumulateUsage(update, ref roundInputTokens, ref roundOutputTokens);
                EmitUsageEvent(update, roundId);
                EmitStreamEvents(update, roundId, roundStopwatch, ref firstTokenMs,
                    roundInputTokens, roundOutputTokens, ref completeEmitted, ref lifecycleClosed);
                yield return update;
            }

            // Reached when the provider stream ends without one of the four finish reasons
            // EmitStreamEvents handles; the round is still treated as committed, with finish
            // reason "completed".
            if (!lifecycleClosed)
            {
                lifecycleClosed = true;
                _channel.Writer.TryWrite(CreateRoundCompletedEvent(roundId, roundStopwatch, firstTokenMs,
                    roundInputTokens, roundOutputTokens, committed: true));
            }
        }
        finally
        {
            // The stream ended through an exception, cancellation or an early dispose:
            // close the round as discarded.
            if (!lifecycleClosed)
            {
                // The finally block also runs after a normal end, but lifecycleClosed is true by
                // then, so each round gets exactly one committed or discarded event.
                lifecycleClosed = true;
                _channel.Writer.TryWrite(CreateRoundCompletedEvent(roundId, roundStopwatch, firstTokenMs,
                    roundInputTokens, roundOutputTokens, committed: false,
                    cancellationToken.IsCancellationRequested ? "cancelled" : "aborted"));
            }
        }
    }

    private void EmitUsageEvent(ChatResponseUpdate update, string attemptId)
    {
        // Usage is read per update; updates without usage produce no event.
        if (ReActAgent.UsageOf(update) is not { } usage)
            return;

        // TotalTokens is the sum of the two counts in this update, with a missing count treated as
        // 0, not a provider-supplied total.
        _channel.Writer.TryWrite(new AgentStreamEvent
        {
            EventType = AgentStreamEventType.UsageReported,
            AgentName = _agentName,
            NodeId = _nodeId,
            ParentNodeId = _parentNodeId,
            NodeType = _nodeType,
            ActivityId = attemptId,
            AttemptId = attemptId,
            Metadata = new Dictionary<string, object?>
            {
                ["InputTokens"] = usage.InputTokenCount ?? 0L,
                ["OutputTokens"] = usage.OutputTokenCount ?? 0L,
                ["TotalTokens"] = (usage.InputTokenCount ?? 0L) + (usage.OutputTokenCount ?? 0L)
            },
            TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// Builds the single terminal event for a round; with no finishReason, Detail stays null and
    /// the metadata says "completed" or "discarded" depending on committed.
    /// </summary>
    private AgentStreamEvent CreateRoundCompletedEvent(
        string attemptId,
        System.Diagnostics.Stopwatch roundStopwatch,
        long? firstTokenMs,
        long inputTokens,
        long outputTokens,
        bool committed,
        string? finishReason = null) => new()
    {
        EventType = committed
            ? AgentStreamEventType.ModelRoundCommitted
            : AgentStreamEventType.ModelRoundDiscarded,
        AgentName = _agentName,
        NodeId = _nodeId,
        ParentNodeId = _parentNodeId,
        NodeType = _nodeType,
        ActivityId = attemptId,
        AttemptId = attemptId,
        DurationMs = roundStopwatch.ElapsedMilliseconds,
        FirstTokenMs = firstTokenMs,
        Detail = finishReason,
        TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        Metadata = new Dictionary<string, object?>
        {
            ["InputTokens"] = inputTokens,
            ["OutputTokens"] = outputTokens,
            ["FinishReason"] = finishReason ?? (committed ? "completed" : "discarded")
        }
    };

    /// <summary>
    /// Translates one provider update into events and, when the update carries a finish reason,
    /// closes the round through the ref flags so the caller does not close it again.
    /// </summary>
    private void EmitStreamEvents(
        ChatResponseUpdate update,
        string attemptId,
        System.Diagnostics.Stopwatch roundStopwatch,
        ref long? firstTokenMs,
        long inputTokens,
        long outputTokens,
        ref bool completeEmitted,
        ref bool lifecycleClosed)
    {
        // The first update with text, reasoning or tool content fixes time-to-first-token; updates
        // carrying only usage or other content do not count.
        if (!firstTokenMs.HasValue && update.Contents.Any(c => c is TextContent or TextReasoningContent or FunctionCallContent or FunctionResultContent))
        {
            firstTokenMs = roundStopwatch.ElapsedMilliseconds;
            _channel.Writer.TryWrite(new AgentStreamEvent
            {
                EventType = AgentStreamEventType.ModelRoundFirstToken,
                AgentName = _agentName,
                NodeId = _nodeId,
                ParentNodeId = _parentNodeId,
                NodeType = _nodeType,
                ActivityId = attemptId,
                AttemptId = attemptId,
                FirstTokenMs = firstTokenMs,
                TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }

        foreach (var content in update.Contents)
        {
            // Arm order matters: with BufferProviderText set, text falls through to the unguarded
            // TextContent arm and yields no event, while reasoning and tool events are still
            // emitted.
            AgentStreamEvent? evt = content switch
            {
                TextReasoningContent reasoning => new AgentStreamEvent
                {
                    EventType = AgentStreamEventType.AgentReasoning,
                    AgentName = _agentName,
                    NodeId = _nodeId,
                    ParentNodeId = _parentNodeId,
                    NodeType = _nodeType,
                    ReasoningContent = reasoning.Text
                },
                TextContent text when !BufferProviderText => new AgentStreamEvent
                {
                    EventType = AgentStreamEventType.AgentContent,
                    AgentName = _agentName,
                    NodeId = _nodeId,
                    ParentNodeId = _parentNodeId,
                    NodeType = _nodeType,
                    Content = text.Text
                },
                TextContent => null, // held back: final text is re-published only once verified
                FunctionCallContent fc => RecordAndCreateToolCallEvent(fc),
                FunctionResultContent fr => CreateToolResultEvent(fr),
                _ => null
            };
            if (evt is null) continue;
            // Fills only unset fields, so tool events also get the round id as AttemptId, but
            // ActivityId is set only for reasoning and content events.
            evt.AttemptId ??= attemptId;
            evt.TimestampUnixMs ??= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (evt.EventType is AgentStreamEventType.AgentReasoning or AgentStreamEventType.AgentContent)
                evt.ActivityId ??= attemptId;
            _channel.Writer.TryWrite(evt);
        }

        // Emit a dedicated terminal event per round once the provider reports a finish reason,
        // so the consumer can tell the end of a round from an interrupted stream.
        if (!completeEmitted && (update.FinishReason == ChatFinishReason.Stop || update.FinishReason == ChatFinishReason.Length
            || update.FinishReason == ChatFinishReason.ContentFilter || update.FinishReason == ChatFinishReason.ToolCalls))
        {
            // Set so that a later update repeating a finish reason cannot emit a second terminal
            // event for the same round.
            completeEmitted = true;
            var metadata = new Dictionary<string, object?>
            {
                ["InputTokens"] = inputTokens,
                ["OutputTokens"] = outputTokens,
                ["FinishReason"] = update.FinishReason?.ToString() ?? "unknown"
            };
            // Flag a stop marker that carries no text so consumers can detect a possibly premature stop.
            if (update.FinishReason == ChatFinishReason.Stop
                && string.IsNullOrWhiteSpace(update.Text)
                && (update.Contents is null || !update.Contents.OfType<TextContent>().Any()))
            {
                // Only this update is checked, so a final Stop update with no contents is flagged
                // even if earlier updates of the round streamed text.
                metadata["PotentialPrematureStop"] = true;
            }

            // Token counts in the terminal event stop here; usage arriving in later updates of the
            // round shows up only in UsageReported events.
            lifecycleClosed = true;
            // Length and ContentFilter end the round as discarded, with the finish reason as
            // Detail; only Stop and ToolCalls count as committed.
            var committed = update.FinishReason == ChatFinishReason.Stop || update.FinishReason == ChatFinishReason.ToolCalls;
            _channel.Writer.TryWrite(CreateRoundCompletedEvent(attemptId, roundStopwatch, firstTokenMs,
                inputTokens, outputTokens, committed,
                update.FinishReason?.ToString() ?? "unknown"));
            // A discarded round returns without AgentComplete, so the metadata built above is sent
            // only for Stop and ToolCalls.
            if (!committed) return;
            _channel.Writer.TryWrite(new AgentStreamEvent
            {
                EventType = AgentStreamEventType.AgentComplete,
                AgentName = _agentName,
                NodeId = _nodeId,
                ParentNodeId = _parentNodeId,
                NodeType = _nodeType,
                Metadata = metadata
            });
        }
    }

    /// <summary>
    /// Totals over all updates of one round; a missing input or output count adds 0.
    /// </summary>
    private static void AccumulateUsage(ChatResponseUpdate update, ref long inputTokens, ref long outputTokens)
    {
        if (ReActAgent.UsageOf(update) is not { } usage)
            return;
        inputTokens += usage.InputTokenCount ?? 0L;
        outputTokens += usage.OutputTokenCount ?? 0L;
    }

    private AgentStreamEvent RecordAndCreateToolCallEvent(FunctionCallContent fc)
    {
        // Calls without arguments are reported as "{}" so the Arguments field is always valid JSON
        // text.
        var argJson = fc.Arguments is not null
            ? JsonSerializer.Serialize(fc.Arguments, JsonOptions)
            : "{}";
        // Calls with an empty name are still emitted but not recorded, so they never become the
        // fallback name for later results.
        if (!string.IsNullOrEmpty(fc.Name))
        {
            _callIdToName[fc.CallId] = (fc.Name, argJson);
            _lastToolName = fc.Name;
            _lastToolArgs = argJson;
        }
        return new AgentStreamEvent
        {
            EventType = AgentStreamEventType.AgentToolCall,
            AgentName = _agentName,
            NodeId = _nodeId,
            ParentNodeId = _parentNodeId,
            NodeType = _nodeType,
            ToolCallInfos =
            [
                new ToolCallInfo
                {
                    Id = fc.CallId,
                    Function = new ToolCallFunctionInfo
                    {
                        Name = fc.Name,
                        Arguments = argJson
                    }
                }
            ]
        };
    }

    private AgentStreamEvent CreateToolResultEvent(FunctionResultContent fr)
    {
        // Looks up the call recorded by RecordAndCreateToolCallEvent in this or an earlier round
        // of the same instance.
        var (fnName, argJson) = _callIdToName.TryGetValue(fr.CallId, out var cached)
            ? cached
            : (null, null);

        // For an unknown call id the most recent recorded call's name and arguments are used; with
        // no recorded call the name becomes "" and the arguments "{}".
        fnName ??= _lastToolName;
        argJson ??= _lastToolArgs ?? "{}";

        string content;
        string? errorMessage;

        // ToolResult values carry an explicit success flag; any other result object is judged from
        // its string form below.
        if (fr.Result is ToolResult toolResult)
        {
            if (toolResult.Success)
            {
                // Text content takes precedence; only when it is null is the structured Data
                // serialized with the relaxed encoder.
                content = toolResult.Content ?? JsonSerializer.Serialize(toolResult.Data, JsonOptions);
                errorMessage = null;
            }
            else
            {
                // Failed ToolResult: normalize to the ToolOutcome error envelope so
                // consumers see a tool error instead of an ambiguous success-shaped value.
                content = ToolOutcome.Error(
                    toolResult.ErrorMessage ?? $"Tool '{fnName}' execution failed");
                // The error message falls back to the error envelope text, so a failed ToolResult
                // always has a non-null ErrorMessage and so gets Error status.
                errorMessage = toolResult.ErrorMessage ?? content;
            }
        }
        else
        {
            // A null result becomes an empty string; ErrorMessage is set only when
            // ToolOutcome.TryGetError returns a value for that text.
            content = fr.Result?.ToString() ?? string.Empty;
            errorMessage = ToolOutcome.TryGetError(content);
        }

        return new AgentStreamEvent
        {
            EventType = AgentStreamEventType.AgentToolResult,
            AgentName = _agentName,
            NodeId = _nodeId,
            ParentNodeId = _parentNodeId,
            NodeType = _nodeType,
            Content = content,
            ErrorMessage = errorMessage,
            ToolCallInfos =
            [
                new ToolCallInfo
                {
                    // The result keeps the call id of the FunctionResultContent, which lets a
                    // consumer pair it with the matching AgentToolCall event.
                    Id = fr.CallId,
                    Function = new ToolCallFunctionInfo
                    {
                        Name = fnName ?? "",
                        Arguments = argJson
                    },
                    Status = errorMessage != null ? ToolCallStatus.Error : ToolCallStatus.Success
                }
            ]
        };
    }
}
