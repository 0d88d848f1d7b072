using System.Net;
using System.Net.Http.Json;
using System.Text;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.DaemonAdapter;
using Xunit;

namespace BraneRen.Daemon.Tests;

/// <summary>共工's delegation client (BraneRen.Milanor.DaemonAdapter) against the stand-in's 行之 peer.</summary>
[Collection("daemon")]
public class DelegationTests(DaemonFixture daemon)
{
    private const string Requirements = "整理本周工作\n\n任务要求\n{\"字数\":\"500 字以内\"}\n\n交付规范\n{\"格式\":\"Markdown\"}";
    private readonly string _data = Directory.CreateTempSubdirectory().FullName;

    /// <summary>What the 行之 user does with «生成并复制», or with ending every authorization.</summary>
    private async Task<string> AdminAsync(HttpMethod method, string path)
    {
        using var http = new HttpClient { DefaultRequestVersion = HttpVersion.Version20, DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact };
        using var response = await http.SendAsync(new HttpRequestMessage(method, new Uri(daemon.Address, "delegation/v1/admin/" + path)) { Version = HttpVersion.Version20, VersionPolicy = HttpVersionPolicy.RequestVersionExact });
        response.EnsureSuccessStatusCode();
        return method == HttpMethod.Post ? (await response.Content.ReadFromJsonAsync<Dictionary<string, object>>())!["pairing"].ToString()! : "";
    }

    private async Task<ClaimantDelegationSession> PairedAsync()
    {
        var session = new ClaimantDelegationSession(_data, "http://milanor.test/", "alice");
        await session.PairAsync(await AdminAsync(HttpMethod.Post, "offers"), CancellationToken.None);
        return session;
    }

    private static DelegationStartRequest Start(string operationId) => new(operationId, Guid.NewGuid(), Guid.NewGuid(), 3, 2, "本周工作周报", Requirements);

    [Fact]
    public async Task Paired_delegation_runs_after_plan_approval_and_its_artifact_downloads()
    {
        await using var session = await PairedAsync();
        var connection = session.Connection!;
        Assert.Equal((true, "测试工作区"), (connection.IsReachable, connection.WorkspaceLabel));

        var run = await connection.StartAsync(Start("op-1"), CancellationToken.None);
        Assert.Equal("awaitingApproval", run.Status);
        Assert.Equal(["核对「本周工作周报」接取版本 2 的任务要求", "落实：整理本周工作", "落实：任务要求", "落实：交付规范", "生成交付文件「本周工作周报.md」"], run.Plan!.Steps);
        Assert.Equal(run.RunId, (await connection.StartAsync(Start("op-1"), CancellationToken.None)).RunId);

        var changed = await Assert.ThrowsAsync<MilanorDelegationException>(() => connection.ApprovePlanAsync(run.RunId, run.Plan with { PlanId = "other" }, CancellationToken.None));
        Assert.Equal("plan_changed", changed.Code);
        Assert.Equal("running", (await connection.ApprovePlanAsync(run.RunId, run.Plan, CancellationToken.None)).Status);
        for (var wait = 0; run.Status != "completed" && wait < 100; wait++)
        {
            await Task.Delay(50);
            run = await connection.GetAsync(run.RunId, CancellationToken.None);
        }
        Assert.Equal(("completed", "本周工作周报.md"), (run.Status, run.Artifact!.Name));
        Assert.Contains("5 个步骤", run.Summary);

        var bytes = await connection.DownloadArtifactAsync(run.RunId, run.Artifact, CancellationToken.None);
        Assert.Equal(run.Artifact.Size, bytes.Length);
        Assert.StartsWith("# 本周工作周报", Encoding.UTF8.GetString(bytes));
        var mismatch = await Assert.ThrowsAsync<MilanorDelegationException>(() => connection.DownloadArtifactAsync(run.RunId, run.Artifact with { Sha256 = new string('0', 64) }, CancellationToken.None));
        Assert.Equal("artifact_mismatch", mismatch.Code);
    }

    [Fact]
    public async Task Cancelled_run_stops_before_its_plan_and_unknown_runs_are_not_found()
    {
        await using var session = await PairedAsync();
        var connection = session.Connection!;
        var run = await connection.StartAsync(Start("op-cancel"), CancellationToken.None);
        Assert.Equal("cancelled", (await connection.CancelAsync(run.RunId, CancellationToken.None)).Status);
        Assert.Equal("plan_not_pending", (await Assert.ThrowsAsync<MilanorDelegationException>(() => connection.ApprovePlanAsync(run.RunId, run.Plan!, CancellationToken.None))).Code);
        Assert.Equal("run_not_found", (await Assert.ThrowsAsync<MilanorDelegationException>(() => connection.GetAsync("missing", CancellationToken.None))).Code);

        // Runs belong to the pairing that started them.
        await using var other = await PairedAsync();
        Assert.Equal("run_not_found", (await Assert.ThrowsAsync<MilanorDelegationException>(() => other.Connection!.GetAsync(run.RunId, CancellationToken.None))).Code);
    }

    [Fact]
    public async Task Pairing_text_is_used_once_and_an_ended_pairing_gives_authorization_ended()
    {
        var text = await AdminAsync(HttpMethod.Post, "offers");
        await using var session = new ClaimantDelegationSession(_data, "http://milanor.test/", "alice");
        Assert.Equal("invalid_pairing", (await Assert.ThrowsAsync<MilanorDelegationException>(() => session.PairAsync("http://peer.example/delegation/v1/#code", CancellationToken.None))).Code);
        await session.PairAsync(text, CancellationToken.None);
        var connection = session.Connection!;
        Assert.Equal("pairing_invalid", (await Assert.ThrowsAsync<MilanorDelegationException>(() => session.PairAsync(text, CancellationToken.None))).Code);

        await AdminAsync(HttpMethod.Delete, "pairings");
        var ended = await Assert.ThrowsAsync<MilanorDelegationException>(() => connection.StartAsync(Start("op-late"), CancellationToken.None));
        Assert.Equal(("authorization_ended", false), (ended.Code, ended.IsAmbiguous));
        Assert.False(connection.IsReachable);
        Assert.True(connection.ConnectionEnded.IsCompleted);
    }

    [Fact]
    public async Task Session_keeps_receipts_and_pending_submissions_across_restarts()
    {
        long generation;
        var receipt = new ClaimantDelegationReceipt(Guid.NewGuid(), Guid.NewGuid(), 3, 2, "op-9", 0, null, null, false);
        var pending = new PendingDelegatedSubmission("key-1", new SubmitDeliveryRequest("alice", receipt.AssignmentId, "成果", [new DeliveryArtifactRequest("file", "a.md", "/files/a")], 1));
        await using (var session = await PairedAsync())
        {
            generation = session.PairingGeneration;
            await session.SaveAsync(receipt with { PairingGeneration = generation, RunId = "r1", TerminalStatus = "completed" }, CancellationToken.None);
            await session.SaveSubmissionAsync(receipt.TaskId, pending, CancellationToken.None);
        }

        await using var restarted = new ClaimantDelegationSession(_data, "http://milanor.test", "alice");
        Assert.Equal((generation, (MilanorBraneRenDelegationClient?)null), (restarted.PairingGeneration, restarted.Connection));
        var saved = await restarted.ReadAsync(receipt.TaskId, receipt.AssignmentId, CancellationToken.None);
        Assert.Equal(("r1", true, false), (saved!.RunId, saved.IsClosed, saved.ManuallyClosed));
        Assert.True((await restarted.AcknowledgeClosedAsync(receipt, CancellationToken.None)).ManuallyClosed);
        Assert.True((await restarted.ReadAsync(receipt.TaskId, receipt.AssignmentId, CancellationToken.None))!.IsClosed);
        Assert.Null(await new ClaimantDelegationSession(_data, "http://milanor.test", "bob").ReadAsync(receipt.TaskId, receipt.AssignmentId, CancellationToken.None));

        var read = await restarted.ReadSubmissionAsync(receipt.TaskId, receipt.AssignmentId, CancellationToken.None);
        Assert.Equal(("key-1", "a.md"), (read!.Key, read.Request.Artifacts![0].Name));
        await restarted.ClearSubmissionAsync(receipt.TaskId, pending with { Key = "key-2" });
        Assert.NotNull(await restarted.ReadSubmissionAsync(receipt.TaskId, receipt.AssignmentId, CancellationToken.None));
        await restarted.ClearSubmissionAsync(receipt.TaskId, pending);
        Assert.Null(await restarted.ReadSubmissionAsync(receipt.TaskId, receipt.AssignmentId, CancellationToken.None));
    }

    [Fact]
    public async Task Local_pairing_over_the_pipe_resumes_the_same_authorization_and_generation()
    {
        string runId;
        long generation;
        await using (var first = new ClaimantDelegationSession(_data, "http://milanor.test", "carol"))
        {
            await first.PairLocalAsync("本周工作周报", CancellationToken.None);
            generation = first.PairingGeneration;
            runId = (await first.Connection!.StartAsync(Start("op-local"), CancellationToken.None)).RunId;
        }

        await using var second = new ClaimantDelegationSession(_data, "http://milanor.test", "carol");
        await second.PairLocalAsync("本周工作周报", CancellationToken.None);
        Assert.Equal(generation, second.PairingGeneration);
        Assert.Equal("awaitingApproval", (await second.Connection!.GetAsync(runId, CancellationToken.None)).Status);

        await second.PairAsync(await AdminAsync(HttpMethod.Post, "offers"), CancellationToken.None);
        Assert.True(second.PairingGeneration > generation);
    }
}
