/*
 * DesktopLocalHost is driven end to end over the in-process server. The tests cover model-led runs
 * that pause for approval and write documents, client grants limited to named tools, owner tool
 * calls that wait for confirmation, cancellation and restart recovery, and a write whose answer
 * was lost. The prompts name a tool and its JSON arguments, and the runs go on to call that tool.
 * Several tests build a second host on the same folder to check what the first one left on disk.
 */
using System.Text.Json;
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Client.Core;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace BraneRen.Milanor.Client.Tests;

public class DesktopLocalHostTests(ClientFixture fixture) : IClassFixture<ClientFixture>
{
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task A_run_asks_the_model_waits_for_confirmation_writes_a_docx_and_survives_a_restart()
    {
        var api = await fixture.RegisterAsync("runner");
        var folder = ClientFixture.Id();
        // The block disposes the first host before the restart below reopens the same folder.
        await using (var host = await fixture.HostAsync(api, folder))
        {
            var run = await host.StartRunAsync(new LocalRunRequest("run-1", "conversation-1",
                """请调用 create_word_document {"path":"out/纪要.docx","title":"会议纪要","paragraphs":["第一条","第二条"]}"""));
            // The run pauses at AwaitingApproval because create_word_document requires
            // confirmation.
            run = await ClientFixture.WaitAsync(host, run.Id, item => item.Status == "AwaitingApproval");
            // Exactly one pending operation exists, and it is tied to this run and tool.
            var pending = Assert.Single(await host.ListPendingOperationsAsync());
            Assert.Equal(("create_word_document", run.Id), (pending.ToolName, pending.RunId));

            await host.ConfirmOperationAsync(pending.Id, approve: true);
            // The wait ends once the status leaves both Running and AwaitingApproval, so a failed
            // run shows its final status instead of timing out.
            run = await ClientFixture.WaitAsync(host, run.Id, item => item.Status is not ("Running" or "AwaitingApproval"));
            Assert.Equal("Completed", run.Status);
            Assert.Contains("artifact_created_locally", run.Output);
            var docx = Path.Combine(fixture.Root, folder, "workspace", "out", "纪要.docx");
            // InnerText joins the title and the paragraphs with no separators.
            using (var document = WordprocessingDocument.Open(docx, false))
                Assert.Equal("会议纪要第一条第二条", document.MainDocumentPart!.Document!.Body!.InnerText);
            // The full event history, read from sequence 0, has to match this order exactly, with
            // a checkpoint just before completion.
            Assert.Equal(["queued", "running", "tool_call", "approval_requested", "approval_resolved", "tool_result", "checkpoint", "completed"],
                (await host.GetEventsAsync(run.Id, 0)).Select(item => item.Kind));
        }

        // A new host on the same folder loads the saved run and its events.
        await using var restarted = await fixture.HostAsync(api, folder);
        var kept = Assert.Single(await restarted.ListRunsAsync());
        Assert.Equal(("Completed", "completed"), (kept.Status, kept.Events[^1].Kind));
    }

    [Fact]
    public async Task A_client_grant_sees_and_calls_only_its_tools_until_revoked()
    {
        var api = await fixture.RegisterAsync("granter");
        await using var host = await fixture.HostAsync(api, ClientFixture.Id());
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        // The tool listed twice is kept once, and the false flag withholds delegation, as the
        // refused StartRunAsync below shows.
        var issued = await host.IssueGrantAsync(new LocalGrantRequest("claude", ["get_balance", "get_balance"], false, expires));
        Assert.Equal(issued.Grant.Id, Assert.Single(await host.ListGrantsAsync()).Id);
        // With a client token, the tool list is cut down to the grant.
        Assert.Equal(["get_balance"], (await host.ListToolsAsync(issued.Token)).Select(tool => tool.Name));
        var balance = await host.InvokeToolAsync("get_balance", Json(new { }), "balance-1", issued.Token);
        Assert.Equal(api.ActorId, balance.GetProperty("actorId").GetString());

        // A tool that the grant doesn't name is refused with tool_not_allowed.
        Assert.Equal("tool_not_allowed", (await Assert.ThrowsAsync<LocalAccessException>(() =>
            host.InvokeToolAsync("list_my_tasks", Json(new { }), "mine-1", issued.Token))).Code);
        Assert.Equal("delegation_not_allowed", (await Assert.ThrowsAsync<LocalAccessException>(() =>
            host.StartRunAsync(new LocalRunRequest("run-1", "c-1", "查余额"), issued.Token))).Code);
        // An unknown tool name fails with ArgumentException and stores no grant, since only one
        // grant is listed after the revoke.
        await Assert.ThrowsAsync<ArgumentException>(() => host.IssueGrantAsync(new LocalGrantRequest("claude", ["no_such_tool"], false, expires)));

        await host.RevokeGrantAsync(issued.Grant.Id);
        // A revoked grant stays listed and is marked Revoked.
        Assert.True(Assert.Single(await host.ListGrantsAsync()).Revoked);
        Assert.Equal("invalid_client_token", (await Assert.ThrowsAsync<LocalAccessException>(() => host.ListToolsAsync(issued.Token))).Code);
        // A new sign-in generation revokes every grant of the earlier one.
        var other = await host.IssueGrantAsync(new LocalGrantRequest("cursor", [], false, expires));
        // Generation 2 replaces the session of generation 1 that HostAsync activated.
        await host.ActivateSessionAsync(new LocalSessionIdentity(api.ActorId!, api.BaseUrl, 2, api.ExpiresAt!.Value));
        await Assert.ThrowsAsync<LocalAccessException>(() => host.ListToolsAsync(other.Token));
    }

    [Fact]
    public async Task Owner_writes_wait_for_confirmation_run_once_and_can_be_rejected()
    {
        var api = await fixture.RegisterAsync("owner");
        var folder = ClientFixture.Id();
        await using var host = await fixture.HostAsync(api, folder);
        var workspace = Path.Combine(fixture.Root, folder, "workspace");
        var rows = Json(new { path = "sheets/清单.xlsx", rows = new[] { new[] { "名称", "数量" }, new[] { "=SUM(A1)", "2" } } });
        // A call with no token is an owner call; the write comes back PendingApproval and touches
        // nothing on disk until it is confirmed.
        var pending = await host.InvokeToolAsync("create_excel_workbook", rows, "xlsx-1");
        Assert.Equal("PendingApproval", pending.GetProperty("localOperationStatus").GetString());
        Assert.False(File.Exists(Path.Combine(workspace, "sheets", "清单.xlsx")));

        // Confirmation takes the operation id given at invoke and returns the tool's result.
        var created = await host.ConfirmOperationAsync("xlsx-1", approve: true);
        Assert.Equal("sheets/清单.xlsx", created.GetProperty("artifact").GetProperty("relativePath").GetString());
        using (var book = SpreadsheetDocument.Open(Path.Combine(workspace, "sheets", "清单.xlsx"), false))
            Assert.Equal("名称数量=SUM(A1)2", book.WorkbookPart!.WorksheetParts.Single().Worksheet!.InnerText);
        // A repeat replays the stored result; the same id with other arguments is refused.
        Assert.Equal(created.GetRawText(), (await host.InvokeToolAsync("create_excel_workbook", rows, "xlsx-1")).GetRawText());
        // The same operation id used with another tool and other arguments is refused with
        // operation_conflict.
        Assert.Equal("operation_conflict", (await Assert.ThrowsAsync<LocalAccessException>(() =>
            host.InvokeToolAsync("workspace_write", Json(new { path = "a.txt", content = "x" }), "xlsx-1"))).Code);

        await host.InvokeToolAsync("workspace_write", Json(new { path = "notes/a.txt", content = "纪要" }), "write-a");
        await host.InvokeToolAsync("workspace_write", Json(new { path = "notes/b.txt", content = "草稿" }), "write-b");
        // Sorted because the listing order isn't part of the contract being checked.
        Assert.Equal(["write-a", "write-b"], (await host.ListPendingOperationsAsync()).Select(item => item.Id).Order());
        await host.ConfirmOperationAsync("write-a", approve: true);
        // Rejecting returns the Rejected status, and b.txt is never written.
        var rejected = await host.ConfirmOperationAsync("write-b", approve: false);
        Assert.Equal("Rejected", rejected.GetProperty("localOperationStatus").GetString());
        Assert.Equal("纪要", await File.ReadAllTextAsync(Path.Combine(workspace, "notes", "a.txt")));
        Assert.False(File.Exists(Path.Combine(workspace, "notes", "b.txt")));
        Assert.Empty(await host.ListPendingOperationsAsync());
    }

    [Fact]
    public async Task A_cancelled_run_revokes_its_approval_and_a_crash_leaves_runs_interrupted()
    {
        var api = await fixture.RegisterAsync("canceller");
        var folder = ClientFixture.Id();
        // Both runs share this prompt, so each one pauses for approval on workspace_write.
        const string prompt = """请调用 workspace_write {"path":"a.txt","content":"x"}""";
        await using var host = await fixture.HostAsync(api, folder);
        var run = await host.StartRunAsync(new LocalRunRequest("run-a", "c-1", prompt));
        await ClientFixture.WaitAsync(host, run.Id, item => item.Status == "AwaitingApproval");
        // Cancelling the waiting run also withdraws its pending approval.
        Assert.Equal("Cancelled", (await host.CancelRunAsync(run.Id)).Status);
        Assert.Empty(await host.ListPendingOperationsAsync());

        var second = await host.StartRunAsync(new LocalRunRequest("run-b", "c-2", prompt));
        await ClientFixture.WaitAsync(host, second.Id, item => item.Status == "AwaitingApproval");
        // A second host on the same folder reads the saved state as a start after a crash does.
        await using var restarted = await fixture.HostAsync(api, folder);
        var interrupted = await restarted.GetRunAsync(second.Id);
        // The restarted host marks the run that was left waiting as Interrupted with
        // host_restarted and drops its pending approval.
        Assert.Equal(("Interrupted", "host_restarted"), (interrupted.Status, interrupted.ErrorCode));
        Assert.Empty(await restarted.ListPendingOperationsAsync());

        // A host disposed before it started, as when the start is cancelled, leaves the saved state alone.
        var workspace = Path.Combine(fixture.Root, folder, "workspace");
        // Built without InitializeAsync, unlike the hosts from HostAsync.
        await new DesktopLocalHost(new LocalCapabilityGateway(new MilanorBusinessActions(api, workspace), workspace),
            new MilanorInferenceGateway(api), Path.Combine(fixture.Root, folder, "runtime")).DisposeAsync();
        await using var third = await fixture.HostAsync(api, folder);
        Assert.Equal("Interrupted", (await third.GetRunAsync(second.Id)).Status);
    }

    [Fact]
    public async Task A_write_whose_answer_was_lost_stays_uncertain_until_the_server_receipt_reconciles_it()
    {
        // Another account publishes the task so that the supplier can claim it.
        var task = await ClientFixture.PublishAsync(await fixture.RegisterAsync("requester"), "整理访谈记录", 30m);
        var recorder = new RequestRecorder();
        // The recorder sits in the supplier's client pipeline.
        var supplier = await fixture.RegisterAsync("supplier", recorder);
        await using var host = await fixture.HostAsync(supplier, ClientFixture.Id());
        var arguments = Json(new { taskId = task.Id.ToString() });
        // The owner call only queues the claim; nothing is sent to the server yet.
        await host.InvokeToolAsync("request_assignment", arguments, "claim-1");
        // The next request whose path ends in /assignments, which is the claim sent on
        // confirmation, loses its answer.
        recorder.LoseAnswerOf = "/assignments";
        // The server has applied the claim, but the host sees HttpRequestException and can't know
        // the outcome.
        await Assert.ThrowsAsync<HttpRequestException>(() => host.ConfirmOperationAsync("claim-1", approve: true));

        Assert.Equal("claim-1", Assert.Single(await host.ListUncertainOperationsAsync()).Id);
        // A retry never sends the write again.
        Assert.Equal("Uncertain", (await host.InvokeToolAsync("request_assignment", arguments, "claim-1")).GetProperty("localOperationStatus").GetString());
        // Reconciling fetches the server's receipt for the operation id; the receipt names the
        // claim and its task, and the operation leaves the uncertain list.
        var receipt = await host.ReconcileOperationAsync("claim-1");
        Assert.Equal(("RequestAssignment", task.Id), (receipt!.Operation, receipt.TaskId));
        Assert.Empty(await host.ListUncertainOperationsAsync());
    }
}
