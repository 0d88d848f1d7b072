/*
 * McpLocalServer runs over a desktop host for a new account, and the tests talk to it with the
 * ModelContextProtocol client over streamable HTTP, sending the grant token as a bearer header.
 * The tool list follows the grant: each business tool gets a milanor_ prefix, and agent tools
 * appear only when delegation is granted. Tool errors come back as structured content with a code.
 * Raw HTTP posts check that bad tokens, foreign Host or Origin headers and revoked grants are
 * refused with 401 or 403.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Mcp;
using ModelContextProtocol.Client;
using Xunit;

namespace BraneRen.Milanor.Client.Tests;

/// <summary>McpLocalServer on a loopback port, called with the MCP client of the ModelContextProtocol package.</summary>
public class McpLocalServerTests(ClientFixture fixture) : IClassFixture<ClientFixture>
{
    /// <summary>
    /// Creating the client connects and runs the MCP handshake, so a refused token fails here,
    /// before any tool call.
    /// </summary>
    private static Task<McpClient> ConnectAsync(Uri endpoint, string token) => McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
    {
        Endpoint = endpoint,
        TransportMode = HttpTransportMode.StreamableHttp,
        AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token }
    }));

    /// <summary>
    /// The arguments are round-tripped through JSON into a dictionary. The assertion checks that
    /// IsError matches the expected outcome and prints the structured content when it doesn't.
    /// </summary>
    private static async Task<JsonElement> CallAsync(McpClient client, string tool, object arguments, bool error = false)
    {
        var result = await client.CallToolAsync(tool, JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(arguments)));
        Assert.True(result.IsError == error, result.StructuredContent?.GetRawText());
        return result.StructuredContent!.Value;
    }

    /// <summary>
    /// The caller owns both the host and the server and disposes them.
    /// </summary>
    private async Task<(DesktopLocalHost Host, McpLocalServer Server, Uri Endpoint)> StartAsync()
    {
        var host = await fixture.HostAsync(await fixture.RegisterAsync("mcp"), ClientFixture.Id());
        var server = new McpLocalServer(host);
        return (host, server, await server.StartAsync());
    }

    [Fact]
    public async Task A_granted_client_lists_and_calls_business_tools_and_delegates_runs()
    {
        var (host, server, endpoint) = await StartAsync();
        await using var _ = host;
        await using var __ = server;
        // The server binds a loopback address on a nonzero port and serves MCP at /mcp.
        Assert.True(endpoint.IsLoopback && endpoint.Port > 0 && endpoint.AbsolutePath == "/mcp");
        // The true flag grants delegation, which adds the four milanor_agent_ tools after the
        // granted ones in the list below.
        var grant = await host.IssueGrantAsync(new LocalGrantRequest("agent", ["get_balance", "workspace_write"], true, DateTimeOffset.UtcNow.AddHours(1)));
        await using var client = await ConnectAsync(endpoint, grant.Token);
        Assert.Equal(["milanor_get_balance", "milanor_workspace_write", "milanor_agent_start", "milanor_agent_get", "milanor_agent_events", "milanor_agent_cancel"],
            (await client.ListToolsAsync()).Select(tool => tool.Name));

        // Business tools take an operationId and wrap the tool's own arguments in input.
        var balance = await CallAsync(client, "milanor_get_balance", new { operationId = "balance-1", input = new { } });
        // A newly registered account has a balance of 0.
        Assert.Equal(0m, balance.GetProperty("balance").GetDecimal());
        // Even a granted client's write waits for the owner's approval.
        var pending = await CallAsync(client, "milanor_workspace_write", new { operationId = "write-1", input = new { path = "a.txt", content = "x" } });
        Assert.Equal("PendingApproval", pending.GetProperty("localOperationStatus").GetString());
        // An ungranted tool returns an error result whose structured content carries the code.
        Assert.Equal("tool_not_allowed", (await CallAsync(client, "milanor_list_my_tasks", new { operationId = "mine-1", input = new { } }, error: true)).GetProperty("code").GetString());

        var run = await CallAsync(client, "milanor_agent_start", new { operationId = "run-1", conversationId = "c-1", prompt = "请调用 get_balance {}" });
        // Run snapshots come back with PascalCase property names such as Id and Status.
        var runId = run.GetProperty("Id").GetString()!;
        // Polling goes through the host with the grant token, which delegation allows.
        await ClientFixture.WaitAsync(host, runId, item => item.Status == "Completed", grant.Token);
        Assert.Equal("Completed", (await CallAsync(client, "milanor_agent_get", new { runId })).GetProperty("Status").GetString());
        var events = (await CallAsync(client, "milanor_agent_events", new { runId, afterSequence = 1 })).GetProperty("events").EnumerateArray().ToArray();
        // afterSequence is exclusive: asking after 1 returns events from sequence 2.
        Assert.Equal(2, events[0].GetProperty("Sequence").GetInt64());
        Assert.Contains(events, item => item.GetProperty("Kind").GetString() == "tool_result");

        var waiting = await CallAsync(client, "milanor_agent_start", new { operationId = "run-2", conversationId = "c-2", prompt = """请调用 workspace_write {"path":"b.txt","content":"y"}""" });
        var waitingId = waiting.GetProperty("Id").GetString()!;
        await ClientFixture.WaitAsync(host, waitingId, item => item.Status == "AwaitingApproval", grant.Token);
        // A delegated run that waits for approval can be cancelled through the client.
        Assert.Equal("Cancelled", (await CallAsync(client, "milanor_agent_cancel", new { runId = waitingId })).GetProperty("Status").GetString());
    }

    [Fact]
    public async Task Wrong_tokens_hosts_and_origins_and_undelegated_agent_calls_are_refused()
    {
        var (host, server, endpoint) = await StartAsync();
        await using var _ = host;
        await using var __ = server;
        // Without delegation, only the granted tool is listed and agent_start is refused.
        var grant = await host.IssueGrantAsync(new LocalGrantRequest("reader", ["get_balance"], false, DateTimeOffset.UtcNow.AddHours(1)));
        await Assert.ThrowsAnyAsync<Exception>(() => ConnectAsync(endpoint, "0".PadLeft(64, '0')));
        await using (var client = await ConnectAsync(endpoint, grant.Token))
        {
            Assert.Equal(["milanor_get_balance"], (await client.ListToolsAsync()).Select(tool => tool.Name));
            Assert.Equal("delegation_not_allowed", (await CallAsync(client, "milanor_agent_start",
                new { operationId = "run-1", conversationId = "c-1", prompt = "查余额" }, error: true)).GetProperty("code").GetString());
        }

        using var http = new HttpClient();
        // Posts tools/list directly and accepts both JSON and event streams, so the token, Host
        // and Origin headers can each be varied.
        async Task<HttpStatusCode> PostAsync(string token, string? hostHeader = null, string? origin = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method = "tools/list" })
            };
            request.Headers.Authorization = new("Bearer", token);
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.Accept.ParseAdd("text/event-stream");
            if (hostHeader is not null) request.Headers.Host = hostHeader;
            if (origin is not null) request.Headers.Add("Origin", origin);
            return (await http.SendAsync(request)).StatusCode;
        }
        // An Origin that matches the loopback endpoint is accepted.
        Assert.Equal(HttpStatusCode.OK, await PostAsync(grant.Token, origin: $"http://127.0.0.1:{endpoint.Port}"));
        Assert.Equal(HttpStatusCode.Unauthorized, await PostAsync("wrong-token"));
        // A Host header naming another host is refused with 403 even when the token is valid.
        Assert.Equal(HttpStatusCode.Forbidden, await PostAsync(grant.Token, hostHeader: $"milanor.example:{endpoint.Port}"));
        // A foreign Origin is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, await PostAsync(grant.Token, origin: "http://milanor.example"));
        await host.RevokeGrantAsync(grant.Grant.Id);
        // After the revoke, the same token gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await PostAsync(grant.Token));
    }
}
