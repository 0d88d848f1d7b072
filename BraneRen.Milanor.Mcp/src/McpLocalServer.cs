/*
 * Hosts a loopback-only HTTP endpoint for the Model Context Protocol (MCP) that exposes the
 * desktop host's business tools and, when allowed, its local agent runs. StartAsync builds a slim
 * Kestrel app whose middleware rejects foreign paths, hosts and origins, and probes the host with
 * the caller's bearer token before the MCP handlers run. The list and call handlers read that
 * token again from the current HTTP context. The list handler builds its result through
 * McpToolCatalog. The call handler routes each tool name either to an agent operation or to the
 * host's generic tool invocation. Start, stop and dispose are serialized by one semaphore.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Mcp;

/// <summary>
/// Owns at most one listener at a time. _application and _endpoint are set together after a
/// successful start and cleared together on stop.
/// </summary>
public sealed class McpLocalServer : IAsyncDisposable
{
    private readonly DesktopLocalHost _host;
    /// <summary>
    /// Serializes StartAsync, StopAsync and DisposeAsync so two starts cannot both build a
    /// listener.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private WebApplication? _application;
    /// <summary>
    /// Volatile so Endpoint and IsRunning can be read from any thread without taking the lifecycle
    /// lock.
    /// </summary>
    private volatile Uri? _endpoint;
    private bool _disposed;

    public McpLocalServer(DesktopLocalHost host) => _host = host;

    /// <summary>当前活动监听；<c>null</c> 表示共享入口已经停止。</summary>
    public Uri? Endpoint => _endpoint;

    public bool IsRunning => Endpoint is not null;

    /// <summary>创建本机 listener；已运行时只返回当前活动入口。</summary>
    public async Task<Uri> StartAsync(int port = 0, CancellationToken ct = default)
    {
        // Port 0 asks Kestrel for a free port; the real one is read back from the server addresses
        // after start.
        if (port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A second start returns the running endpoint and ignores the requested port.
            return Endpoint ?? await StartListenerAsync(port, ct).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private async Task<Uri> StartListenerAsync(int port, CancellationToken ct)
    {
        // No command-line args and no logging providers, so the embedded server takes no outside
        // configuration and writes no console output.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(McpLocalServer).Assembly.FullName,
            Args = []
        });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Binds IPv4 loopback and caps request bodies at 64 KiB.
            options.Listen(IPAddress.Loopback, port);
            options.Limits.MaxRequestBodySize = 64 * 1024;
        });
        builder.Services.AddHttpContextAccessor();
        IHttpContextAccessor accessor = null!;
        builder.Services.AddMcpServer(options =>
            {
                options.ServerInfo = new Implementation { Name = "milanor-desktop", Version = "1.0.0" };
                options.ServerInstructions = "共工业务工具直接操作当前用户授权范围内的任务。Agent 工具显式委托桌面本地运行。写操作返回 PendingApproval 时，请用户在共工桌面的“本地 Agent”审阅批准；使用 milanor_operation_status 和原 operationId 查询回执。需要撤回时使用 milanor_operation_cancel，不得创建新操作编号重复执行。拒绝、过期或撤销授权后停止该操作。不得递归委托。";
                // Both handlers re-extract the bearer token per request, so each call is evaluated
                // with the caller's own authorization.
                options.Handlers.ListToolsHandler = async (_, token) => await ListToolsAsync(Token(accessor.HttpContext!), token);
                options.Handlers.CallToolHandler = async (request, token) =>
                    await CallToolAsync(Token(accessor.HttpContext!), request.Params!, token);
            })
            .WithHttpTransport(options => options.SessionMode = HttpServerSessionMode.Stateless);

        var app = builder.Build();
        accessor = app.Services.GetRequiredService<IHttpContextAccessor>();
        // Gatekeeper middleware that runs before the MCP endpoint. Its checks run in order, and
        // the first failure ends the request with no body except in the 401 case.
        app.Use(async (context, next) =>
        {
            // Any path outside /mcp gets 404, for example "/health" or "/".
            if (!context.Request.Path.StartsWithSegments("/mcp"))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            // Because && binds tighter than ||, this reads: a Host name other than the three
            // loopback names, or a Host port that differs from the socket port, or a known remote
            // address that is not loopback. For example, "Host: example.test:5000" is rejected
            // even over loopback.
            if (context.Request.Host.Host != "127.0.0.1" && context.Request.Host.Host != "localhost" && context.Request.Host.Host != "::1"
                || context.Request.Host.Port != context.Connection.LocalPort
                || context.Connection.RemoteIpAddress is { } remote
                && !IPAddress.IsLoopback(remote))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            if (context.Request.Headers.TryGetValue("Origin", out var origins)
                && (origins.Count != 1 || !Uri.TryCreate(origins[0], UriKind.Absolute, out var origin) || !origin.IsLoopback || origin.Scheme != Uri.UriSchemeHttp || origin.Port != context.Connection.LocalPort
                    || origin.AbsolutePath != "/" || !string.IsNullOrEmpty(origin.Query) || !string.IsNullOrEmpty(origin.UserInfo)))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            try
            {
                // Listing tools serves as an authorization probe. A missing or bad bearer token
                // surfaces as LocalAccessException and becomes 401 with a Bearer challenge.
                await _host.ListToolsAsync(Token(context), context.RequestAborted);
            }
            catch (LocalAccessException)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Bearer";
                await context.Response.WriteAsJsonAsync(new { code = "local_authorization_required", message = "请在共工桌面为当前 AI 客户端创建授权。" }, context.RequestAborted);
                return;
            }
            await next(context);
        });
        // Stateless transport means no MCP session is kept between requests, so every request
        // re-runs the checks above.
        app.MapMcp("/mcp");
        try
        {
            await app.StartAsync(ct).ConfigureAwait(false);
            // If cancellation arrives after Kestrel started, this throws into the catch, which
            // disposes the app so no listener is left unrecorded.
            ct.ThrowIfCancellationRequested();
            var address = app.Services.GetRequiredService<IServer>().Features
                .Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!
                .Addresses.Single();
            _application = app;
            return _endpoint = new Uri(new Uri(address), "/mcp");
        }
        catch
        {
            await app.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task<ListToolsResult> ListToolsAsync(string token, CancellationToken ct)
    {
        var definitions = await _host.ListToolsAsync(token, ct);
        // Agent tools appear in the list only when the token may delegate.
        var catalog = McpToolCatalog.Create(definitions, await _host.CanDelegateAsync(token, ct));
        return new ListToolsResult { Tools = catalog.Select(entry => entry.Tool).ToList() };
    }

    private async Task<CallToolResult> CallToolAsync(string token, CallToolRequestParams request, CancellationToken ct)
    {
        try
        {
            // Missing arguments become an empty object, so Required and TryGetProperty work on an
            // object in every case.
            var args = JsonSerializer.SerializeToElement(request.Arguments ?? new Dictionary<string, JsonElement>());
            JsonElement value;
            // Matched before the generic "milanor_" branch because agent names also start with
            // that prefix.
            if (request.Name.StartsWith("milanor_agent_", StringComparison.Ordinal))
            {
                // Delegation is checked again at call time, so a listed agent tool is refused once
                // delegation is no longer allowed.
                if (!await _host.CanDelegateAsync(token, ct)) throw new LocalAccessException("delegation_not_allowed", "未授权本地 Agent 委托。");
                // tokenBudget defaults to 12000 and maxRounds to 6. A non-integer value makes
                // GetInt32 throw, and that is reported as an error result.
                value = request.Name switch
                {
                    "milanor_agent_start" => JsonSerializer.SerializeToElement(await _host.StartRunAsync(new LocalRunRequest(
                        Required(args, "operationId"),
                        Required(args, "conversationId"),
                        Required(args, "prompt"),
                        args.TryGetProperty("tokenBudget", out var tokenBudget) ? tokenBudget.GetInt32() : 12_000,
                        args.TryGetProperty("maxRounds", out var maxRounds) ? maxRounds.GetInt32() : 6,
                        null),
                        token, ct)),
                    "milanor_agent_get" => JsonSerializer.SerializeToElement(await _host.GetRunAsync(Required(args, "runId"), token, ct)),
                    "milanor_agent_events" => JsonSerializer.SerializeToElement(new { events = await _host.GetEventsAsync(Required(args, "runId"), args.TryGetProperty("afterSequence", out var afterSequence) ? afterSequence.GetInt64() : 0, token, ct) }),
                    "milanor_agent_cancel" => JsonSerializer.SerializeToElement(await _host.CancelRunAsync(Required(args, "runId"), token, ct)),
                    _ => throw new LocalAccessException("tool_not_found", "工具不存在。"),
                };
            }
            else if (request.Name.StartsWith("milanor_", StringComparison.Ordinal))
            {
                // Strips the 8-character "milanor_" prefix, so "milanor_task_list" becomes
                // "task_list". Agent names share this prefix, which is why they are matched first.
                value = await _host.InvokeToolAsync(request.Name["milanor_".Length..], args.GetProperty("input"), Required(args, "operationId"), token, ct);
            }
            else throw new LocalAccessException("tool_not_found", "工具不存在。");
            return Result(value);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation from the caller's own token propagates. Any other failure, including a
            // missing "input" property, becomes an error tool result.
            throw;
        }
        catch (Exception exception)
        {
            // LocalAccessException keeps its code, and every other exception is reported as
            // "invalid_operation" with its message.
            return Result(JsonSerializer.SerializeToElement(new { code = exception is LocalAccessException local ? local.Code : "invalid_operation", message = exception.Message }), error: true);
        }
    }

    private static string Required(JsonElement args, string name)
    {
        // Rejects absent, non-string, empty or whitespace-only values. For example, {"runId": 5}
        // fails with a missing-parameter message.
        if (!args.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new ArgumentException("缺少参数：" + name);
        return value.GetString()!;
    }

    private static CallToolResult Result(JsonElement result, bool error = false)
    {
        // Structured content must be an object. An array [1,2] becomes {"items":[1,2]}, and a
        // scalar 5 becomes {"value":5}. The text block carries the same JSON.
        var structured = result.ValueKind == JsonValueKind.Object ? result : result.ValueKind == JsonValueKind.Array
            ? JsonSerializer.SerializeToElement(new { items = result })
            : JsonSerializer.SerializeToElement(new { value = result });
        return new CallToolResult { Content = [new TextContentBlock { Text = structured.GetRawText() }], StructuredContent = structured, IsError = error };
    }

    private static string Token(HttpContext context)
    {
        var value = context.Request.Headers.Authorization.ToString();
        // The scheme is matched case-insensitively. "Bearer abc" yields "abc", while "Bearer "
        // alone, exactly 7 characters, is rejected.
        if (!value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || value.Length <= 7)
            throw new LocalAccessException("invalid_client_token", "缺少客户端授权。");
        return value[7..];
    }

    /// <summary>关闭共享端点；授权和本地业务状态保持不变。</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        // Safe to call when nothing is running or after disposal; StopListenerAsync then returns
        // at once.
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await StopListenerAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private async Task StopListenerAsync(CancellationToken ct)
    {
        var application = _application;
        if (application is null) return;
        // Fields are cleared before stopping, so even if StopAsync throws, the instance reports
        // not running and the app is still disposed.
        _application = null;
        _endpoint = null;
        try
        {
            await application.StopAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await application.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>中断自己拥有的本机 listener；不得关闭 Desktop 的本应用连接。</summary>
    public async ValueTask DisposeAsync()
    {
        // Takes no token, so disposal waits for any start or stop in progress. A repeated call
        // returns after the flag check.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            _disposed = true;
            await StopListenerAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }
}

/// <summary>MCP 目录条目；供宿主和回归测试枚举真实注册的模型可见工具。</summary>
public sealed record McpToolCatalogEntry(
    Tool Tool,
    string Scope,
    bool RequiresConfirmation,
    bool RequiresDelegation = false);

/// <summary>
/// Turns host tool definitions into MCP tool entries, prefixing every name with "milanor_" so the
/// call handler can route them back.
/// </summary>
public static class McpToolCatalog
{
    /// <summary>生成模型可见的完整 MCP 工具目录；执行仍由唯一 MCP 入口进入桌面本地协调器。</summary>
    public static IReadOnlyList<McpToolCatalogEntry> Create(IEnumerable<BusinessToolDefinition> definitions, bool canDelegate)
    {
        // Each business tool's own schema is nested under "input" next to a required operationId.
        // additionalProperties false rejects any other top-level argument. Tools that are not
        // read-only are marked destructive, and all of them are marked idempotent.
        var tools = definitions.Select(definition => new McpToolCatalogEntry(new Tool
        {
            Name = "milanor_" + definition.Name,
            Description = definition.Description + (definition.RequiresConfirmation ? " 执行前须由用户在共工桌面确认。" : ""),
            InputSchema = JsonSerializer.SerializeToElement(new
            {
                type = "object",
                additionalProperties = false,
                properties = new
                {
                    operationId = new { type = "string", description = "同一次操作重试必须使用相同 ID；改变参数须使用新 ID。", maxLength = 200 },
                    input = definition.InputSchema
                },
                required = new[] { "operationId", "input" }
            }),
            Annotations = new ToolAnnotations
            {
                ReadOnlyHint = definition.IsReadOnly,
                DestructiveHint = !definition.IsReadOnly,
                IdempotentHint = true
            }
        }, definition.Scope, definition.RequiresConfirmation, false)).ToList();

        // Appends the four agent tools, with names ending in start, get, events and cancel, after
        // the business tools.
        if (canDelegate)
        {
            tools.Add(AgentTool("start", "显式委托共工桌面本地 Agent 处理一个目标，返回可恢复查询的运行 ID。", "{\"operationId\":{\"type\":\"string\"},\"conversationId\":{\"type\":\"string\"},\"prompt\":{\"type\":\"string\"},\"tokenBudget\":{\"type\":\"integer\",\"minimum\":1000,\"maximum\":32768},\"maxRounds\":{\"type\":\"integer\",\"minimum\":1,\"maximum\":12}}", "operationId", "conversationId", "prompt"));
            tools.Add(AgentTool("get", "查询本客户端创建的本地 Agent 运行状态。", "{\"runId\":{\"type\":\"string\"}}", "runId"));
            tools.Add(AgentTool("events", "按序号读取本客户端本地 Agent 事件；不依赖 client 后台推送能力。", "{\"runId\":{\"type\":\"string\"},\"afterSequence\":{\"type\":\"integer\",\"minimum\":0}}", "runId"));
            tools.Add(AgentTool("cancel", "取消本客户端的本地 Agent 运行；已完成的业务动作保留回执。", "{\"runId\":{\"type\":\"string\"}}", "runId"));
        }
        return tools;
    }

    /// <summary>
    /// The properties JSON is parsed into an element so it embeds as an object, not a string. Only
    /// get and events are read-only, and only cancel is non-idempotent. Every agent entry has scope
    /// "agent.delegate" and requires delegation but not confirmation.
    /// </summary>
    private static McpToolCatalogEntry AgentTool(string suffix, string description, string propertiesJson, params string[] requiredNames) => new(new Tool
    {
        Name = "milanor_agent_" + suffix,
        Description = description,
        InputSchema = JsonSerializer.SerializeToElement(new { type = "object", additionalProperties = false, properties = JsonSerializer.Deserialize<JsonElement>(propertiesJson), required = requiredNames }),
        Annotations = new ToolAnnotations { ReadOnlyHint = suffix is "get" or "events", DestructiveHint = false, IdempotentHint = suffix != "cancel" }
    }, "agent.delegate", false, true);
}
