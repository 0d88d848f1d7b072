/*
 * Exercises two local-agent pages on the UI thread, each test over a new shell and a newly
 * registered account. In the MCP settings section the local server is switched on, a connection is
 * created and copied, the copied configuration is used by a real MCP client, and the connection is
 * then revoked. On the local runtime page, runs that write workspace files stop for approval and
 * are approved, denied or cancelled. Commands return before their work ends, so every step waits
 * for its resulting state before the next one starts.
 */
using System.Text.Json;
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using ModelContextProtocol.Client;
using Xunit;

namespace BraneRen.Milanor.Client.Avalonia.Tests;

[Collection(nameof(DesktopCollection))]
public sealed class LocalAgentScreensTests(DesktopFixture desktop)
{
    [Fact]
    public Task The_local_MCP_server_is_turned_on_a_connection_is_created_copied_used_and_revoked() => desktop.RunAsync(async () =>
    {
        using var shell = desktop.NewShell(out _);
        await DesktopFixture.SignInAsync(shell, DesktopFixture.NewActor("mcp"), register: true);
        shell.ShowSettingsCommand.Execute(null);
        var settings = Assert.IsType<SettingsViewModel>(shell.CurrentPage);
        settings.ShowMcpSectionCommand.Execute(null);
        var mcp = settings.McpSettings!;
        mcp.ToggleServiceCommand.Execute(null);
        // Waiting for both enabled and not busy keeps the next command from starting while the
        // toggle is still running.
        await DesktopFixture.WaitUntilAsync(() => mcp.IsServiceEnabled && !mcp.IsBusy, () => mcp.Status);

        mcp.ClientName = "测试客户端";
        // The copied text for format index 1 is parsed below as JSON with an mcpServers.milanor
        // entry.
        mcp.SelectedFormatIndex = 1;
        mcp.CreateConnectionCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => mcp.HasConfiguration && !mcp.IsBusy, () => mcp.Status);
        // The preview masks the bearer token, while the text returned for copying holds the full
        // Authorization header.
        Assert.Contains("Bearer ••••", mcp.ConfigurationPreview);
        var server = JsonDocument.Parse(mcp.GetConfigurationForCopy()).RootElement.GetProperty("mcpServers").GetProperty("milanor");
        var authorization = server.GetProperty("headers").GetProperty("Authorization").GetString()!;
        mcp.ReportCopyResult(true);
        // Reporting a successful copy must not reveal the token in the preview.
        Assert.DoesNotContain(authorization, mcp.ConfigurationPreview);
        Assert.Equal("连接配置已复制。请只粘贴到你信任的本机 AI 客户端。", mcp.Status);

        // The copied URL and header alone are enough to connect over streamable HTTP, which shows
        // the copied configuration is usable as it stands.
        await using (var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(server.GetProperty("url").GetString()!),
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = authorization }
        })))
        {
            Assert.Contains("milanor_get_context", (await client.ListToolsAsync()).Select(tool => tool.Name));
            var context = await client.CallToolAsync("milanor_get_context", new Dictionary<string, object?> { ["operationId"] = "context-1", ["input"] = new Dictionary<string, object?>() });
            // IsError is nullable, so comparing it with true treats null as success.
            Assert.False(context.IsError == true, context.StructuredContent?.GetRawText());
        }

        var connection = Assert.Single(mcp.Connections);
        connection.RevokeCommand.Execute(null);
        // Revoking clears the shown configuration, and the connection stays in the list with a
        // revoked label.
        await DesktopFixture.WaitUntilAsync(() => !mcp.IsBusy && !mcp.HasConfiguration && mcp.Connections.Single().StateLabel == "已撤销", () => mcp.Status);
    });

    [Fact]
    public Task A_local_run_asks_for_approval_and_is_approved_denied_or_cancelled() => desktop.RunAsync(async () =>
    {
        using var shell = desktop.NewShell(out _);
        await DesktopFixture.SignInAsync(shell, DesktopFixture.NewActor("run"), register: true);
        shell.ShowLocalRuntimeCommand.Execute(null);
        var runtime = Assert.IsType<LocalRuntimeViewModel>(shell.CurrentPage);

        // Waits until the selected run carries this prompt and has a pending operation, so the
        // caller's Operations.Single refers to this run's approval.
        async Task<string> StartAsync(string file)
        {
            // The prompt asks the agent to call workspace_write with the given path and content.
            runtime.Prompt = "请调用 workspace_write {\"path\":\"" + file + "\",\"content\":\"周报\"}";
            runtime.StartCommand.Execute(null);
            await DesktopFixture.WaitUntilAsync(() => runtime.SelectedRun?.Prompt == runtime.Prompt && runtime.HasPendingOperations, () => runtime.Status);
            return runtime.SelectedRun!.Id;
        }

        await StartAsync("approved.txt");
        runtime.SelectedOperation = runtime.Operations.Single();
        Assert.Contains("工作区文件：approved.txt", runtime.OperationSummary);
        runtime.ApproveCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => runtime.SelectedRun?.Status == "Completed", () => runtime.Status + runtime.RunSummary);
        // An approved write lands in the runtime's WorkspaceDirectory with the requested content.
        Assert.Equal("周报", await File.ReadAllTextAsync(Path.Combine(runtime.WorkspaceDirectory, "approved.txt")));

        await StartAsync("denied.txt");
        runtime.SelectedOperation = runtime.Operations.Single();
        runtime.DenyCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => runtime.Status == "已拒绝这项操作。" && !runtime.HasPendingOperations, () => runtime.Status);
        // A denied write leaves no file behind.
        Assert.False(File.Exists(Path.Combine(runtime.WorkspaceDirectory, "denied.txt")));

        // The denied run must end before the next run starts, so the next pending operation cannot
        // be confused with this one.
        await DesktopFixture.WaitUntilAsync(() => runtime.SelectedRun?.Status is "Completed" or "Failed", () => runtime.RunSummary);
        await StartAsync("cancelled.txt");
        // Cancel is issued only once the command reports that it can run.
        await DesktopFixture.WaitUntilAsync(() => runtime.CancelRunCommand.CanExecute(null), () => runtime.RunSummary);
        runtime.CancelRunCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => runtime.SelectedRun?.Status == "Cancelled", () => runtime.Status + runtime.RunSummary);
    });
}
