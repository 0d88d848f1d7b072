/*
 * Answers a conversation analysis request with the configured chat-completions model, or with the
 * rule-based assistant while the stored base URL or model is blank. AnalyzeAsync builds one
 * request body from the system prompt, the purpose prompt, the template schema, the recent history
 * and the new message. It sends the body through CompleteAsync, checks the first choice with
 * EnsureUsableCompletion and turns its text into an analysis with ParseModelContent. It then
 * stamps the route, provider, model, token usage and latency onto the result. CompleteAsync turns
 * HTTP failures and its own timeout into ModelUnavailableException, while a cancellation requested
 * by the caller passes through unchanged.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

/// <summary>
/// Asks the model route that operations configured (an OpenAI-compatible chat-completions API) and
/// reads its JSON answer; while no route is configured the rule-based assistant answers instead.
/// The static helpers are shared with the desktop, which calls the same model through the server.
/// </summary>
public sealed class OpenAiCompatibleConversationAssistant(
    HttpClient http,
    IBusinessAgentConfigurationStore configurationStore,
    IBusinessAgentSecretProtector secretProtector,
    RuleBasedConversationAssistant fallback) : IConversationAssistant
{
    /// <summary>
    /// Sent as max_tokens. A reply that hits this cap comes back with finish_reason "length", which
    /// EnsureUsableCompletion refuses.
    /// </summary>
    private const int OutputTokens = 2048;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. The anonymous body's
    /// lower-case snake names are left as they are, and the lists in ParseModelContent are read
    /// with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<ConversationAnalysisResponse> AnalyzeAsync(ConversationAnalysisRequest request, CancellationToken cancellationToken)
    {
        var configuration = (await configurationStore.GetAsync(cancellationToken)).Configuration;
        // The fallback answer is returned as it is, without the server stamps added at the end.
        if (!configuration.IsConfigured) return fallback.Analyze(request);
        var prompts = configuration.Prompts;
        var messages = new List<object>
        {
            new { role = "system", content = prompts.SystemPrompt + "\n" + prompts.GetPurposePrompt(request.Purpose) + "\n当前模板：" + request.TemplateSchemaJson }
        };
        // A null history counts as empty and only the last 24 turns are sent, so 30 turns send
        // turns 7 to 30. They go between the system message and the new user message, with their
        // roles passed through unchanged.
        messages.AddRange((request.History ?? []).TakeLast(24).Select(turn => new { role = turn.Role, content = turn.Content }));
        messages.Add(new { role = "user", content = request.Message });
        var payload = JsonSerializer.SerializeToElement(new
        {
            model = configuration.Model,
            messages,
            max_tokens = OutputTokens,
            stream = false,
            response_format = new { type = "json_object" }
        }, JsonOptions);
        // The latency covers only the model call and the parsing, not the configuration read.
        var stopwatch = Stopwatch.StartNew();
        var result = await CompleteAsync(configuration, payload, cancellationToken);
        // Only the first choice is read. A body without "choices", or with an empty array, throws
        // from GetProperty or the indexer, and that exception is not a ModelUnavailableException.
        var choice = result.GetProperty("choices")[0];
        EnsureUsableCompletion(choice);
        // The null fallback cannot apply here, because EnsureUsableCompletion has already refused
        // content that is missing, not a string or blank.
        var analysis = ParseModelContent(choice.GetProperty("message").GetProperty("content").GetString() ?? "", request.Purpose, request.Message);
        // Without a usage object this leaves an undefined element, which ReadInt reports as null
        // token counts.
        var usage = result.TryGetProperty("usage", out var value) && value.ValueKind == JsonValueKind.Object ? value : default;
        return analysis with
        {
            InferenceRoute = "server",
            DemoRuleBased = false,
            Provider = configuration.Provider,
            Model = configuration.Model,
            InputTokens = ReadInt(usage, "prompt_tokens"),
            OutputTokens = ReadInt(usage, "completion_tokens"),
            LatencyMs = stopwatch.ElapsedMilliseconds,
            ConversationId = request.ConversationId
        };
    }

    /// <summary>Sends one chat-completions request body to the configured route and returns its answer.</summary>
    public async Task<JsonElement> CompleteAsync(BusinessAgentConfiguration configuration, JsonElement payload, CancellationToken cancellationToken)
    {
        // Trailing slashes are trimmed, so a base of ".../v1/" and one of ".../v1" both post to
        // ".../v1/chat/completions".
        using var message = new HttpRequestMessage(HttpMethod.Post, configuration.BaseUrl.TrimEnd('/') + "/chat/completions")
        {
            Content = JsonContent.Create(payload)
        };
        // With no stored key no Authorization header is sent. The key is unprotected on every
        // request.
        if (configuration.ProtectedApiKey is { } protectedKey)
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretProtector.Unprotect(protectedKey));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The stored timeout is clamped: 0 becomes 5 s and 600 becomes 300 s. Because the source
        // is linked, cancellation by the caller also ends the call.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(configuration.TimeoutSeconds, 5, 300)));
        try
        {
            using var response = await http.SendAsync(message, timeout.Token);
            // A non-success status is raised as an HttpRequestException carrying the code, so the
            // catch below reports it as the model being unavailable.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"模型服务返回 {(int)response.StatusCode}。", null, response.StatusCode);
            // The body is read under the same timeout as the send.
            return await response.Content.ReadFromJsonAsync<JsonElement>(timeout.Token);
        }
        catch (Exception exception) when (exception is HttpRequestException || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A cancellation counts as a timeout only when the caller's token is not cancelled;
            // the caller's own cancellation propagates as OperationCanceledException.
            throw new ModelUnavailableException(exception is HttpRequestException ? exception.Message : "模型服务响应超时。");
        }
    }

    /// <summary>
    /// A conservative token estimate for budgeting before the call: every non-ASCII character
    /// counts as one token, ASCII text as one token per four characters.
    /// </summary>
    public static int EstimateInputTokens(string text)
    {
        var nonAscii = text.Count(character => character > 127);
        // "ab中c" has one non-ASCII character: 1 + (3 + 3) / 4 = 2. An empty string gives 0.
        // Counting is by UTF-16 unit, so a surrogate pair counts as 2.
        return nonAscii + (text.Length - nonAscii + 3) / 4;
    }

    /// <summary>Refuses a choice whose output was cut off, filtered, or carries no text.</summary>
    public static void EnsureUsableCompletion(JsonElement choice)
    {
        // A finish_reason that is missing or not a string is treated as null and passes.
        var finishReason = choice.TryGetProperty("finish_reason", out var reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() : null;
        if (finishReason == "length") throw new InvalidOperationException("模型输出达到上限被截断，请缩短输入后重试。");
        if (finishReason == "content_filter") throw new InvalidOperationException("模型输出被内容安全策略拦截。");
        if (!choice.TryGetProperty("message", out var message) || !message.TryGetProperty("content", out var content)
            || content.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(content.GetString()))
            throw new InvalidOperationException("模型没有返回业务结果。");
    }

    /// <summary>
    /// Reads the JSON object the business prompt asks for (a Markdown fence around it is tolerated)
    /// into an analysis. Fields the model leaves out keep neutral values.
    /// </summary>
    public static ConversationAnalysisResponse ParseModelContent(string content, string purpose, string message)
    {
        // A fenced answer such as "```json\n{...}\n```" loses its first line and its trailing
        // backticks and line breaks, leaving "{...}". Without a newline, IndexOf gives -1 + 1 = 0,
        // so only the trailing end is trimmed.
        var text = content.Trim();
        if (text.StartsWith("```", StringComparison.Ordinal))
            text = text[(text.IndexOf('\n') + 1)..].TrimEnd('`', ' ', '\n', '\r');
        JsonElement root;
        try
        {
            root = JsonDocument.Parse(text).RootElement;
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("模型返回的内容不是有效的 JSON。", exception);
        }
        // Arrays and scalars are refused even though they parse.
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("模型返回的内容不是 JSON 对象。");
        // Only a non-blank string counts, and it is trimmed; any other kind reads as null.
        string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()!.Trim() : null;
        // Only a literal JSON true counts; the string "true" or the number 1 reads as false.
        bool Flag(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
        // A list whose elements do not fit T throws a JsonException here, which is not turned into
        // the InvalidOperationException above.
        IReadOnlyList<T>? List<T>(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.Deserialize<List<T>>(JsonOptions) : null;
        // A task is offered only for the task_intake purpose, whatever the model flags for other
        // purposes.
        var offer = purpose == "task_intake" && Flag("shouldOfferTask");
        // The "!" marks only silence the nullable warning. A missing title, or a missing
        // description when no task is offered, still passes null.
        return new ConversationAnalysisResponse(
            offer,
            Text("intent") ?? (offer ? "task_recruitment" : "conversation"),
            Text("suggestedTitle")!,
            Text("suggestedDescription") ?? (offer ? message : null)!,
            Text("explanation") ?? "",
            "server",
            false,
            Reply: Text("reply"),
            CanAutoPublish: Flag("canAutoPublish"),
            NeedsHumanReview: Flag("needsHumanReview"),
            RiskFlags: List<string>("riskFlags"),
            MissingFields: List<string>("missingFields"),
            FollowUpQuestion: Text("followUpQuestion"),
            FollowUpOptions: List<string>("followUpOptions"),
            RewardScope: Text("rewardScope"),
            TaskTypeKey: Text("taskTypeKey"),
            Modality: Text("modality"),
            ExtractedFields: root.TryGetProperty("extractedFields", out var fields) && fields.ValueKind == JsonValueKind.Object
                ? fields.EnumerateObject().ToDictionary(field => field.Name, field => field.Value.Clone(), StringComparer.OrdinalIgnoreCase)
                : null,
            DeliverySpecJson: root.TryGetProperty("deliverySpecJson", out var delivery) && delivery.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                ? delivery.GetRawText() : Text("deliverySpecJson"),
            InteractionSteps: List<InteractionStep>("interactionSteps"),
            SearchConditions: List<SupplierSearchCondition>("searchConditions"),
            ToolName: Text("toolName"),
            SuggestedRewardAmount: root.TryGetProperty("suggestedRewardAmount", out var amount) && amount.ValueKind == JsonValueKind.Number ? amount.GetDecimal() : null,
            TopicChanged: root.TryGetProperty("topicChanged", out var changed) && changed.ValueKind is JsonValueKind.True or JsonValueKind.False ? changed.GetBoolean() : null,
            IntentConfidence: root.TryGetProperty("intentConfidence", out var confidence) && confidence.ValueKind == JsonValueKind.Number ? confidence.GetDecimal() : null)
        {
            // Set through an initializer because it is not a constructor parameter.
            BusinessMemoryCandidates = List<BusinessMemoryCandidate>("businessMemoryCandidates")
        };
    }

    /// <summary>
    /// The default element passed when usage is missing is not an object, so it gives null.
    /// </summary>
    private static int? ReadInt(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : null;
}

/// <summary>No model route is configured, or the configured model could not be reached.</summary>
public sealed class ModelUnavailableException(string message) : Exception(message);
