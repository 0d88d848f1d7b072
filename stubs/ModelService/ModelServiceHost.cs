// Stand-in for the chat model behind the business agent's model route: a loopback service that
// answers the OpenAI-compatible chat-completions API from the request it receives (as server-sent
// events when the request asks for a stream). It calls a tool when tools are offered and the last
// user message names one (arguments from the JSON object in that message), answers in the
// requested JSON format when one is asked for (a TaskPlanner plan or revision computed from the
// prompt's task, or the business agent's fields read off the user turns and the purpose in the
// system prompt), and otherwise replies in plain text.
// Start: dotnet run --project stubs/ModelService -- --urls http://127.0.0.1:5170
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BraneRen.Stubs.ModelService;

public static class ModelServiceHost
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.MapPost("/v1/chat/completions", (JsonElement request) => Answer(request));
        app.MapPost("/chat/completions", (JsonElement request) => Answer(request));
        return app;
    }

    /// <summary>A request with stream: true gets the same answer as server-sent events: the message as one delta, then the usage, then [DONE].</summary>
    private static IResult Answer(JsonElement request)
    {
        var completion = Complete(request);
        if (!request.TryGetProperty("stream", out var stream) || stream.ValueKind != JsonValueKind.True) return Results.Json(completion);
        var choice = completion["choices"]![0]!;
        var delta = choice["message"]!.DeepClone();
        if (delta["tool_calls"] is JsonArray calls) calls[0]!["index"] = 0;
        var usage = completion["usage"]!.DeepClone();
        completion.Remove("usage");
        completion["object"] = "chat.completion.chunk";
        completion["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = choice["finish_reason"]!.DeepClone() });
        var first = completion.ToJsonString();
        (completion["choices"], completion["usage"]) = (new JsonArray(), usage);
        return Results.Text($"data: {first}\n\ndata: {completion.ToJsonString()}\n\ndata: [DONE]\n\n", "text/event-stream");
    }

    public static JsonObject Complete(JsonElement request)
    {
        var messages = request.GetProperty("messages").EnumerateArray().ToArray();
        string Text(JsonElement message) => message.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String ? content.GetString()! : "";
        string Role(JsonElement message) => message.GetProperty("role").GetString() ?? "";
        var system = string.Join("\n", messages.Where(message => Role(message) == "system").Select(Text));
        var users = messages.Where(message => Role(message) == "user").Select(Text).ToArray();
        var user = users.LastOrDefault() ?? "";
        var tools = request.TryGetProperty("tools", out var offered) && offered.ValueKind == JsonValueKind.Array
            ? offered.EnumerateArray().Select(tool => tool.GetProperty("function").GetProperty("name").GetString()!).ToArray()
            : [];

        JsonObject message;
        if (messages.Length > 0 && Role(messages[^1]) == "user" && tools.Where(name => user.Contains(name, StringComparison.Ordinal)).MaxBy(name => name.Length) is { } tool)
        {
            message = new JsonObject
            {
                ["role"] = "assistant",
                ["content"] = null,
                ["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = "call_" + Guid.NewGuid().ToString("N")[..12],
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = FirstJsonObject(user) }
                })
            };
        }
        else
        {
            var wantsJson = request.TryGetProperty("response_format", out var format) && format.TryGetProperty("type", out var type) && type.GetString() == "json_object";
            var toolResult = messages.Length > 0 && Role(messages[^1]) == "tool" ? Text(messages[^1]) : null;
            var content = wantsJson ? (Plan(user) ?? Business(system, user, users)).ToJsonString()
                : toolResult is not null ? "工具已执行完成，结果：" + Truncate(toolResult, 400)
                : "收到：" + Truncate(user, 200);
            message = new JsonObject { ["role"] = "assistant", ["content"] = content };
        }

        var promptTokens = messages.Sum(item => Text(item).Length) / 2 + 1;
        var completionTokens = message.ToJsonString().Length / 2 + 1;
        return new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = request.TryGetProperty("model", out var model) ? model.GetString() : "stand-in",
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = message,
                ["finish_reason"] = message.ContainsKey("tool_calls") ? "tool_calls" : "stop"
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens }
        };
    }

    /// <summary>
    /// TaskPlanner's JSON answers. A plan request quotes the task in &lt;user_request&gt;: each sentence or
    /// numbered item becomes a step after the one before it (none for a one-step task), checked by
    /// the offered tool it names. A revision request lists the plan and the failed step: the steps
    /// not yet completed come back, the failed one as a retry that its dependants now wait for.
    /// </summary>
    private static JsonObject? Plan(string prompt)
    {
        if (Regex.Match(prompt, "<user_request>(.*)</user_request>", RegexOptions.Singleline) is { Success: true } request)
        {
            var tools = Regex.Match(prompt, "可用工具：(.*)").Groups[1].Value.Split(", ");
            var parts = Regex.Split(request.Groups[1].Value, @"[。！？!?；;\n]|\.(?=\s|$)|(?<=^|\s)\d+[.、)）](?!\d)").Select(part => part.Trim()).Where(part => part.Length > 0).Take(5).ToArray();
            var steps = parts.Select((part, index) =>
            {
                var tool = tools.FirstOrDefault(name => part.Contains(name, StringComparison.Ordinal));
                return (JsonNode)new JsonObject
                {
                    ["id"] = $"step_{index + 1}",
                    ["description"] = part,
                    ["dependsOn"] = index == 0 ? new JsonArray() : new JsonArray($"step_{index}"),
                    ["completionCriteria"] = tool is null ? "success" : "tool:" + tool,
                    ["estimatedTool"] = tool ?? "none"
                };
            });
            return new JsonObject { ["steps"] = new JsonArray(parts.Length < 2 ? [] : steps.ToArray()) };
        }
        if (Regex.Match(prompt, "步骤 '(.*)' 失败原因：(.*)") is not { Success: true } failed) return null;
        var (failedId, retry) = (failed.Groups[1].Value, failed.Groups[1].Value + "_retry");
        var completed = Regex.Match(prompt, "已完成步骤：(.*)").Groups[1].Value.Split(", ");
        return new JsonObject
        {
            ["revisedSteps"] = new JsonArray(Regex.Matches(prompt, @"^- (\S+) (.*)（依赖：\[(.*)\]）$", RegexOptions.Multiline)
                .Where(step => !completed.Contains(step.Groups[1].Value))
                .Select(step => (JsonNode)new JsonObject
                {
                    ["id"] = step.Groups[1].Value == failedId ? retry : step.Groups[1].Value,
                    ["description"] = step.Groups[1].Value == failedId ? $"重试：{step.Groups[2].Value}（上次失败：{failed.Groups[2].Value}）" : step.Groups[2].Value,
                    ["dependsOn"] = new JsonArray(step.Groups[3].Value.Split(',').Where(id => id is not ("" or "无")).Select(id => (JsonNode)(id == failedId ? retry : id)).ToArray()),
                    ["completionCriteria"] = "success"
                }).ToArray()),
            ["reason"] = $"步骤 {failedId} 失败，改为 {retry} 重试，依赖它的步骤随之等待 {retry}。"
        };
    }

    /// <summary>The business agent's JSON answer, read off the user's turns and the purpose its system prompt states.</summary>
    private static JsonObject Business(string system, string user, string[] users)
    {
        // A routing or discussion prompt quotes the user's words after "用户消息：" and names the
        // conversation's current mode, which holds when the words name no other intent.
        var mode = Regex.Match(user, "当前会话模式：(\\w+)").Groups[1].Value;
        if (Regex.Match(user, "用户消息：(.*)") is { Success: true } said) user = said.Groups[1].Value;
        var intake = system.Contains("发布任务前的需求整理", StringComparison.Ordinal);
        // An intake request carries the conversation's earlier user turns: the first that asks for
        // work or names a reward describes the task (title, description, reward), and the answers
        // after it fill the template fields.
        var task = intake ? users.FirstOrDefault(turn => Regex.IsMatch(turn, @"找人|发布|招募|帮我|\d+\s*元")) ?? users.FirstOrDefault() ?? user : user;
        var conversation = intake ? string.Join("\n", users) : user;
        var supplier = Regex.IsMatch(user, "找活|接单|找任务|我能|我会");
        var recruit = Regex.IsMatch(user, "找人|发布|招募|帮我");
        var intent = intake ? "task_recruitment" : supplier ? "supplier_discovery" : recruit ? "task_recruitment"
            : mode == "requester" ? "task_recruitment" : mode == "supplier" ? "supplier_discovery" : "conversation";
        var modality = Regex.IsMatch(conversation, "线上|远程|在线|online", RegexOptions.IgnoreCase) ? "online"
            : Regex.IsMatch(conversation, "线下|到场|现场") ? "offline" : "unknown";
        var fields = new JsonObject { ["goal"] = task };
        if (modality != "unknown") fields["modality"] = modality;
        // Answers given as "question：value" lines fill the template fields whose label the question
        // names; the template is the JSON the system prompt carries after "当前模板：".
        var at = system.IndexOf("当前模板：", StringComparison.Ordinal);
        JsonNode? template = null;
        try { template = at >= 0 ? JsonNode.Parse(system[(at + 5)..]) : null; } catch (JsonException) { }
        foreach (var field in Objects(template))
            if (field["key"] is JsonValue key && key.TryGetValue<string>(out var name) && field["label"] is JsonValue label && label.TryGetValue<string>(out var text))
                foreach (var line in conversation.Split('\n'))
                    if (line.IndexOf('：') is > 0 and var colon && line[..colon].Contains(text, StringComparison.Ordinal) && line[(colon + 1)..].Trim() is { Length: > 0 } value)
                        fields[name] = value;
        var amount = Regex.Match(task + "\n" + conversation, @"(\d+(?:\.\d+)?)\s*元");
        return new JsonObject
        {
            ["shouldOfferTask"] = intake,
            ["topicChanged"] = false,
            ["intentConfidence"] = 0.9,
            ["intent"] = intent,
            ["toolName"] = intent switch { "task_recruitment" => "draft_task", "supplier_discovery" => "find_tasks", _ => null },
            ["suggestedTitle"] = intake ? Truncate(task, 30) : null,
            ["suggestedDescription"] = intake ? task : null,
            ["explanation"] = $"根据“{Truncate(user, 40)}”判断为 {intent}。",
            ["reply"] = intake ? "我整理了这项任务，请补充还缺少的信息。" : $"明白了：{Truncate(user, 60)}",
            ["canAutoPublish"] = false,
            ["needsHumanReview"] = false,
            ["riskFlags"] = new JsonArray(),
            ["missingFields"] = new JsonArray(),
            ["followUpQuestion"] = null,
            ["followUpOptions"] = new JsonArray(),
            ["rewardScope"] = amount.Success ? "total" : null,
            ["suggestedRewardAmount"] = amount.Success ? decimal.Parse(amount.Groups[1].Value) : null,
            ["taskTypeKey"] = null,
            ["modality"] = modality,
            ["extractedFields"] = fields
        };
    }

    private static IEnumerable<JsonObject> Objects(JsonNode? node) => node switch
    {
        JsonObject item => item.SelectMany(property => Objects(property.Value)).Prepend(item),
        JsonArray items => items.SelectMany(Objects),
        _ => []
    };

    private static string FirstJsonObject(string text)
    {
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            try
            {
                return JsonNode.Parse(text[start..(end + 1)])!.ToJsonString();
            }
            catch (JsonException)
            {
            }
        }
        return "{}";
    }

    private static string Truncate(string text, int length) => text.Length <= length ? text : text[..length];
}
