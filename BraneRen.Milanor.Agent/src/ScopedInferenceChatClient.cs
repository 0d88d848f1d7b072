/*
 * Adapts a local inference gateway to the IChatClient interface for a single run, and enforces a
 * round limit and a token budget on it. Before each request it checks authority and both limits,
 * then turns chat messages into a chat-completions style JSON request for the gateway. After the
 * reply it checks authority again and parses the first choice into text and function-call
 * contents. `_rounds` and `_usedTokens` persist across calls on one instance, so the limits cover
 * the whole run. Streaming returns the same buffered response split into updates. BusinessFunction
 * shows tool definitions to the model but throws if invoked directly.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Agent;

/// <summary>
/// Budgets are per instance, so reusing an instance across runs would carry counts over.
/// </summary>
internal sealed class ScopedInferenceChatClient(
    ILocalInferenceGateway gateway,
    string runId,
    int maxRounds,
    int tokenBudget,
    Func<CancellationToken, Task> checkAuthority,
    Func<long> authorityEpoch) : IChatClient
{
    private int _rounds;
    /// <summary>
    /// Updated at the end of each successful call, so one call can push the total past tokenBudget.
    /// </summary>
    private long _usedTokens;

    /// <summary>
    /// Captured before the round check, so it holds the epoch of the latest attempt even when that
    /// attempt is then rejected.
    /// </summary>
    public long RequestAuthorityEpoch { get; private set; }

    /// <summary>
    /// Only says whether another request may start, not how much that request may spend.
    /// </summary>
    public bool HasRemainingBudget => _usedTokens < tokenBudget;

    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        await checkAuthority(cancellationToken);

        // Tested before the round counter moves, so a call refused for tokens uses up no round.
        if (_usedTokens >= tokenBudget)
        {
            throw new LocalAccessException(
                "token_budget_exceeded",
                "\u672c\u5730\u8fd0\u884c\u5df2\u8fbe\u5230 Token \u9884\u7b97\u3002");
        }

        RequestAuthorityEpoch = authorityEpoch();
        // Incremented before comparing: with maxRounds 3, the fourth call sees 4 > 3 and throws,
        // and later calls keep raising the counter.
        if (Interlocked.Increment(ref _rounds) > maxRounds)
        {
            throw new LocalAccessException(
                "round_budget_exceeded",
                "\u672c\u5730\u8fd0\u884c\u5df2\u8fbe\u5230\u6a21\u578b\u8c03\u7528\u8f6e\u6570\u4e0a\u9650\u3002");
        }

        var serializedMessages = new List<object>();
        foreach (var message in messages)
        {
            var calls = message.Contents.OfType<FunctionCallContent>().ToArray();
            var results = message.Contents.OfType<FunctionResultContent>().ToArray();
            // Results take precedence: a message holding any function result becomes one "tool"
            // entry per result, and its other content is not sent.
            if (results.Length > 0)
            {
                serializedMessages.AddRange(results.Select(result => new
                {
                    role = "tool",
                    tool_call_id = result.CallId,
                    content = JsonSerializer.Serialize(result.Result),
                }));
                continue;
            }
            // Assistant tool calls are sent with their arguments re-serialized as a JSON string
            // inside each function object.
            if (calls.Length > 0)
            {
                serializedMessages.Add(new
                {
                    role = "assistant",
                    content = message.Text,
                    tool_calls = calls.Select(call => new
                    {
                        id = call.CallId,
                        type = "function",
                        function = new
                        {
                            name = call.Name,
                            arguments = JsonSerializer.Serialize(call.Arguments),
                        },
                    }).ToArray(),
                });
                continue;
            }

            serializedMessages.Add(new
            {
                role = message.Role.Value,
                content = message.Text,
            });
        }

        // Only AIFunction tools are sent; this is null when options or Tools is null.
        var tools = options?.Tools?.OfType<AIFunction>().Select(tool => new
        {
            type = "function",
            function = new
            {
                name = tool.Name,
                description = tool.Description,
                parameters = tool.JsonSchema,
            },
        }).ToArray();

        // tool_choice is "none" for null or empty tools. max_tokens defaults to 2048, and a
        // request for 100 becomes 256 while 10000 becomes 4096.
        var request = new
        {
            messages = serializedMessages,
            tools,
            tool_choice = tools is { Length: > 0 } ? "auto" : "none",
            max_tokens = Math.Clamp(options?.MaxOutputTokens ?? 2048, 256, 4096),
            stream = false,
        };
        var requestElement = JsonSerializer.SerializeToElement(request);
        var document = await gateway.CompleteAsync(
            runId,
            "desktop_agent",
            requestElement,
            cancellationToken);

        // Checking again after the gateway returns keeps a reply from being used once authority
        // has lapsed during the call. Such a reply is not added to `_usedTokens`.
        await checkAuthority(cancellationToken);
        if (!document.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
        {
            throw new InvalidDataException(
                "\u6a21\u578b\u4ee3\u7406\u672a\u8fd4\u56de completion choices\u3002");
        }
        var choice = choices[0];
        var finishReason = choice.TryGetProperty("finish_reason", out var rawFinishReason)
            && rawFinishReason.ValueKind == JsonValueKind.String
            ? rawFinishReason.GetString()
            : null;
        // Truncated or filtered output throws instead of returning possibly partial tool calls.
        // Its tokens are not counted.
        if (finishReason == "length")
        {
            throw new LocalAccessException(
                "model_output_truncated",
                "模型输出达到本轮上限，未执行本轮工具。请缩小任务范围或提高运行预算。");
        }
        if (finishReason == "content_filter")
        {
            throw new LocalAccessException(
                "model_output_filtered",
                "模型未返回可用结果，未执行本轮工具。");
        }
        // A missing message property throws from GetProperty.
        var responseMessage = choice.GetProperty("message");
        var contents = new List<AIContent>();
        if (responseMessage.TryGetProperty("content", out var content)
            && content.ValueKind == JsonValueKind.String)
        {
            contents.Add(new TextContent(content.GetString() ?? ""));
        }
        if (responseMessage.TryGetProperty("tool_calls", out var toolCalls))
        {
            foreach (var call in toolCalls.EnumerateArray())
            {
                var function = call.GetProperty("function");
                // A null arguments string is treated as an empty object. Parsed values stay
                // untyped for the caller to convert.
                var argumentsText = function.GetProperty("arguments").GetString() ?? "{}";
                var arguments = JsonSerializer.Deserialize<Dictionary<string, object?>>(argumentsText);
                contents.Add(new FunctionCallContent(
                    call.GetProperty("id").GetString()!,
                    function.GetProperty("name").GetString()!,
                    arguments));
            }
        }

        var response = new ChatResponse(new ChatMessage(ChatRole.Assistant, contents))
        {
            ResponseId = document.TryGetProperty("id", out var id) ? id.GetString() : Guid.NewGuid().ToString("N"),
            FinishReason = contents.Any(item => item is FunctionCallContent)
                ? ChatFinishReason.ToolCalls
                : ChatFinishReason.Stop,
        };
        // Usage fields that are absent count as zero.
        if (document.TryGetProperty("usage", out var usage))
        {
            response.Usage = new UsageDetails
            {
                InputTokenCount = usage.TryGetProperty("prompt_tokens", out var prompt)
                    ? prompt.GetInt64()
                    : 0,
                OutputTokenCount = usage.TryGetProperty("completion_tokens", out var completion)
                    ? completion.GetInt64()
                    : 0,
            };
        }
        _usedTokens += response.Usage is not null
            ? (response.Usage.InputTokenCount ?? 0) + (response.Usage.OutputTokenCount ?? 0)
            : Math.Max(1, requestElement.GetRawText().Length / 4 + document.GetRawText().Length / 4);
        return response;
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Waits for the whole response, then replays it, so budgets and authority checks apply the
        // same way as in non-streaming calls.
        var response = await GetResponseAsync(messages, options, cancellationToken);
        foreach (var update in response.ToChatResponseUpdates())
        {
            yield return update;
        }
    }

    /// <summary>
    /// Returns this instance for any type it is assignable to and ignores serviceKey.
    /// </summary>
    public object? GetService(Type serviceType, object? serviceKey = null) =>
        serviceType.IsInstanceOfType(this) ? this : null;

    public void Dispose()
    {
    }
}

/// <summary>
/// Describes a business tool to the model using that tool's name, description and input schema.
/// </summary>
internal sealed class BusinessFunction(BusinessToolDefinition tool) : AIFunction
{
    public override string Name => tool.Name;

    public override string Description => tool.Description;

    public override JsonElement JsonSchema => tool.InputSchema;

    /// <summary>
    /// Always throws, so tool calls the model requests must be run by the code that receives the
    /// response.
    /// </summary>
    protected override ValueTask<object?> InvokeCoreAsync(
        AIFunctionArguments arguments,
        CancellationToken cancellationToken) =>
        throw new InvalidOperationException(
            "Business tools must execute through the local host authorization gate.");
}
