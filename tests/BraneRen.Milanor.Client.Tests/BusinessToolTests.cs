/*
 * Tests the tool gateway the desktop host is given over the business actions, with a fresh
 * workspace path and a newly registered account per test. Server tools are checked for their
 * read-only and confirmation flags and then run with ExecuteAsync and ExecuteTrackedAsync against
 * the in-process server. Workspace and document tools are checked to refuse paths that leave the
 * workspace. browser_capture is run against a small web app started on a loopback port.
 */
using System.Text.Json;
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace BraneRen.Milanor.Client.Tests;

/// <summary>LocalCapabilityGateway over MilanorBusinessActions, as the desktop host is given them.</summary>
public class BusinessToolTests(ClientFixture fixture) : IClassFixture<ClientFixture>
{
    /// <summary>
    /// Turns an anonymous object into the JsonElement that every gateway call takes as its
    /// arguments.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// The business actions and the file tools share one new workspace path under the fixture root,
    /// so files from either land in the same place; the path goes back through out so tests can
    /// look at the files.
    /// </summary>
    private LocalCapabilityGateway Gateway(MilanorApiClient api, out string workspace)
    {
        workspace = Path.Combine(fixture.Root, ClientFixture.Id());
        return new LocalCapabilityGateway(new MilanorBusinessActions(api, workspace), workspace);
    }

    [Fact]
    public async Task The_gateway_lists_server_and_local_tools_and_runs_reads_and_writes_against_the_server()
    {
        // The requester publishes first, so search_tasks has a task to find by this title.
        var task = await ClientFixture.PublishAsync(await fixture.RegisterAsync("requester"), "校对一份合同", 25m);
        var gateway = Gateway(await fixture.RegisterAsync("supplier"), out _);
        var tools = gateway.Tools.ToDictionary(tool => tool.Name);
        Assert.True(tools["search_tasks"].IsReadOnly && !tools["search_tasks"].RequiresConfirmation);
        // These flags only describe the tools; the gateway itself still runs request_assignment
        // when asked, as the tracked claim below shows.
        Assert.True(tools["request_assignment"].RequiresConfirmation && tools["create_word_document"].RequiresConfirmation);
        Assert.Contains("local_capabilities", tools.Keys);

        var found = await gateway.ExecuteAsync("search_tasks", Json(new { query = "校对一份合同" }), "search-1", default);
        Assert.Contains(found.GetProperty("items").EnumerateArray(), item => item.GetProperty("task").GetProperty("id").GetGuid() == task.Id);
        DesktopOperationIdentity? identity = null;
        // The callback receives a DesktopOperationIdentity; the test keeps it to check the
        // operation name recorded for the claim.
        var claimed = await gateway.ExecuteTrackedAsync("request_assignment", Json(new { taskId = task.Id.ToString() }), "claim-1",
            (value, _) => { identity = value; return Task.CompletedTask; }, default);
        Assert.Equal("Claimed", claimed.GetProperty("assignments")[0].GetProperty("status").GetString());
        Assert.Equal("RequestAssignment", identity!.Operation);
        // A business refusal is told apart from a lost answer.
        var refused = await Assert.ThrowsAsync<BusinessToolRejectedException>(() => gateway.ExecuteTrackedAsync("request_assignment",
            Json(new { taskId = task.Id.ToString() }), "claim-2", (_, _) => Task.CompletedTask, default));
        // The second claim of the same task, sent under a new operation id, is refused by the
        // server with 400, and the gateway wraps that MilanorApiException as its inner exception.
        Assert.Equal(400, Assert.IsType<MilanorApiException>(refused.InnerException).StatusCode);
    }

    [Fact]
    public async Task Workspace_tools_stay_inside_the_workspace_root()
    {
        var gateway = Gateway(await fixture.RegisterAsync("writer"), out var workspace);
        // A relative path resolves under the workspace, and the notes subfolder doesn't need to
        // exist before the write.
        await gateway.ExecuteAsync("workspace_write", Json(new { path = "notes/a.txt", content = "已校对" }), "write-1", default);
        Assert.Equal("已校对", (await gateway.ExecuteAsync("workspace_read", Json(new { path = "notes/a.txt" }), "read-1", default)).GetProperty("content").GetString());
        // A parent-directory hop is refused with UnauthorizedAccessException, both for plain
        // writes and for the document tools.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            gateway.ExecuteAsync("workspace_write", Json(new { path = "../outside.txt", content = "x" }), "write-2", default));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            gateway.ExecuteAsync("create_word_document", Json(new { path = "../outside.docx", title = "t", paragraphs = new[] { "p" } }), "doc-1", default));
        // Even an absolute path that points inside the workspace is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            gateway.ExecuteAsync("create_excel_workbook", Json(new { path = Path.Combine(workspace, "abs.xlsx"), rows = Array.Empty<string[]>() }), "xlsx-1", default));
        // The refused write left no file beside the workspace.
        Assert.False(File.Exists(Path.Combine(workspace, "..", "outside.txt")));
    }

    [Fact]
    public async Task Browser_capture_saves_a_screenshot_of_a_loopback_page_with_local_chromium()
    {
        // Port 0 lets the system choose a free loopback port, and Urls then reports the address
        // actually bound.
        await using var page = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        page.MapGet("/", () => Results.Content("<title>交付说明</title><body>第一版交付</body>", "text/html; charset=utf-8"));
        // This route answers with 404, so the capture's error path can be checked.
        page.MapGet("/gone", () => Results.Content("<body>已下线</body>", "text/html; charset=utf-8", statusCode: 404));
        await page.StartAsync();
        var address = page.Urls.Single();
        var gateway = Gateway(await fixture.RegisterAsync("capturer"), out var workspace);

        var shot = await gateway.ExecuteAsync("browser_capture", Json(new { url = address + "/", path = "shots/page.png" }), "shot-1", default);
        Assert.Equal(("交付说明", "第一版交付"), (shot.GetProperty("details").GetProperty("title").GetString(), shot.GetProperty("details").GetProperty("text").GetString()));
        // These four bytes are the standard PNG signature, which proves an image file was written
        // under the workspace.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], (await File.ReadAllBytesAsync(Path.Combine(workspace, "shots", "page.png")))[..4]);
        // A page that answers 404 surfaces as a LocalAccessException with code browser_http_error.
        Assert.Equal("browser_http_error", (await Assert.ThrowsAsync<LocalAccessException>(() =>
            gateway.ExecuteAsync("browser_capture", Json(new { url = address + "/gone", path = "shots/gone.png" }), "shot-2", default))).Code);
    }
}
