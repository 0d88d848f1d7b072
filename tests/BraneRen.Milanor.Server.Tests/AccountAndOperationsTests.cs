/*
 * Drives the real server in process through WebApplicationFactory and the ServerApi helper. The
 * tests cover the wallet and withdrawal review, notifications, profiles and avatars, the
 * operations console, queued automated reviews, revoked accounts and delivery files. Each test
 * registers fresh accounts with a random suffix so tests sharing the one factory do not collide.
 * Operator steps use the account from ServerApi.OperatorAsync. Errors are asserted as status plus
 * error code through FailAsync. RiskyTasks adds a helper that publishes a task which lands in
 * manual review, and two tests use it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace BraneRen.Milanor.Server.Tests;

public class AccountAndOperationsTests(WebApplicationFactory<Program> server) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Appends the first eight hex characters of a new GUID, so names differ across tests and
    /// across runs against the same server.
    /// </summary>
    private static string Name(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Wallet_tops_up_withdraws_within_the_rules_and_operations_review_it()
    {
        var account = await ServerApi.RegisterAsync(server, Name("wallet"));
        var topped = await account.PostAsync<BalanceResponse>("/api/milanor/balance/topup", new TopUpRequest(6000m, "demo"));
        Assert.Equal(6000m, topped.Balance);
        var rules = await account.GetAsync<WithdrawalRulesResponse>("/api/milanor/balance/withdrawal-rules");
        // After a 6000 top-up the rules report 2000 as the maximum available amount, and the two
        // 2000 withdrawals below are sized to that.
        Assert.Equal(2000m, rules.MaximumAvailableAmount);

        // The first request passes the settings revision read above and the second omits it; both
        // are accepted.
        var first = await account.PostAsync<WithdrawalResponse>("/api/milanor/balance/withdrawals", new WithdrawalRequest(2000m, "银行卡尾号 1234", rules.SettingsRevision));
        var second = await account.PostAsync<WithdrawalResponse>("/api/milanor/balance/withdrawals", new WithdrawalRequest(2000m, "银行卡尾号 1234"));
        // After two 2000 withdrawals, a third request for 1500 is refused as validation_failed.
        await account.FailAsync(HttpStatusCode.BadRequest, "validation_failed", HttpMethod.Post, "/api/milanor/balance/withdrawals", new WithdrawalRequest(1500m));
        // A revision one ahead of the one just read makes the server answer concurrency_conflict,
        // even for an amount as small as 10.
        await account.FailAsync(HttpStatusCode.Conflict, "concurrency_conflict", HttpMethod.Post, "/api/milanor/balance/withdrawals",
            new WithdrawalRequest(10m, null, rules.SettingsRevision + 1));
        // Filtering to withdrawals with pageSize 1 returns one item, while Total still counts both
        // withdrawals.
        var page = await account.GetAsync<BalanceTransactionPageResponse>("/api/milanor/balance/transactions?kind=withdrawal&page=1&pageSize=1");
        Assert.Equal((2, 1), (page.Total, page.Items.Count));

        var operatorApi = await ServerApi.OperatorAsync(server);
        // The account that asked for the withdrawal gets 403 when it tries to review it; the
        // operator account then pays one and rejects the other.
        await account.FailAsync(HttpStatusCode.Forbidden, "forbidden", HttpMethod.Post, $"/api/milanor/operations/withdrawals/{first.Id}/review", new WithdrawalReviewRequest(true));
        var paid = await operatorApi.PostAsync<WithdrawalResponse>($"/api/milanor/operations/withdrawals/{first.Id}/review", new WithdrawalReviewRequest(true, "已打款"));
        var rejected = await operatorApi.PostAsync<WithdrawalResponse>($"/api/milanor/operations/withdrawals/{second.Id}/review", new WithdrawalReviewRequest(false, "账户信息有误"));
        Assert.Equal(("Paid", "Rejected"), (paid.Status, rejected.Status));
        // 6000 minus the paid 2000 leaves 4000, which shows the rejected 2000 is back in the
        // balance.
        Assert.Equal(4000m, (await account.GetAsync<BalanceResponse>("/api/milanor/balance")).Balance);
    }

    [Fact]
    public async Task Notifications_follow_task_events_and_system_messages_can_be_withdrawn()
    {
        var requester = await ServerApi.RegisterAsync(server, Name("req"));
        var supplier = await ServerApi.RegisterAsync(server, Name("sup"));
        var task = await requester.PublishAsync("手绘一张地图", 10m);
        // The supplier's claim is what produces the requester's notification checked next.
        await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/claim", new ClaimTaskRequest(supplier.ActorId));
        var feed = await requester.GetAsync<NotificationFeedResponse>("/api/milanor/notifications?limit=20");
        // Exactly one unread entry ties the requester's task to the supplier's claim; a second
        // match would fail Assert.Single.
        var claimed = Assert.Single(feed.Items, item => item.TaskId == task.Id && !item.IsRead && item.ActorId == supplier.ActorId);
        var read = await requester.PostAsync<NotificationFeedResponse>("/api/milanor/notifications/read", new MarkNotificationsReadRequest([claimed.Id]));
        Assert.True(read.Items.Single(item => item.Id == claimed.Id).IsRead);
        // Marking one item read lowers the unread count by exactly one, and the response already
        // reflects the change.
        Assert.Equal(feed.UnreadCount - 1, read.UnreadCount);

        var operatorApi = await ServerApi.OperatorAsync(server);
        var message = await operatorApi.PostAsync<SystemMessageResponse>("/api/milanor/operations/system-messages", new CreateSystemMessageRequest("维护通知", "今晚十点维护"));
        Assert.Contains((await supplier.GetAsync<NotificationFeedResponse>("/api/milanor/notifications")).Items, item => item.Title == "维护通知");
        // Deactivation answers 204 with no body, and the message then disappears from other users'
        // feeds.
        Assert.Equal(HttpStatusCode.NoContent, (await operatorApi.SendAsync(HttpMethod.Post, $"/api/milanor/operations/system-messages/{message.Id}/deactivate", new { })).StatusCode);
        Assert.DoesNotContain((await supplier.GetAsync<NotificationFeedResponse>("/api/milanor/notifications")).Items, item => item.Title == "维护通知");
    }

    [Fact]
    public async Task Profile_names_are_unique_avatars_round_trip_and_business_memory_is_saved()
    {
        var first = await ServerApi.RegisterAsync(server, Name("p"));
        var second = await ServerApi.RegisterAsync(server, Name("p"));
        // A random four-digit suffix keeps the nickname from clashing with names left behind by
        // earlier runs against the same server.
        var nickname = "阿明" + Random.Shared.Next(1000, 9999);
        var named = await first.PostAsync<UserProfileResponse>($"/api/milanor/users/{first.ActorId}/profile", new UpdateProfileRequest(nickname));
        Assert.Equal(nickname, named.DisplayName);
        // The second account is refused the first account's nickname with 409, and is refused
        // editing the first account's profile with 403.
        await second.FailAsync(HttpStatusCode.Conflict, "nickname_conflict", HttpMethod.Post, $"/api/milanor/users/{second.ActorId}/profile", new UpdateProfileRequest(nickname));
        await second.FailAsync(HttpStatusCode.Forbidden, "forbidden", HttpMethod.Post, $"/api/milanor/users/{first.ActorId}/profile", new UpdateProfileRequest("别人"));

        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        var withAvatar = await first.PostAsync<UserProfileResponse>($"/api/milanor/users/{first.ActorId}/avatar", new UploadAvatarRequest("image/png", Convert.ToBase64String(png)));
        // The second account can fetch the avatar through the returned URL and gets back the
        // uploaded bytes unchanged.
        Assert.Equal(png, await second.Http.GetByteArrayAsync(withAvatar.AvatarUrl));

        var memory = await first.GetAsync<UserBusinessMemoryResponse>("/api/milanor/me/business-memory");
        // The save passes the revision just read, so it succeeds and the server answers with the
        // new revision.
        var saved = await ServerApi.Read<UserBusinessMemoryResponse>(await first.SendAsync(HttpMethod.Put, "/api/milanor/me/business-memory",
            new UpdateUserBusinessMemoryRequest(true, false, [new BusinessMemoryInput("skills", "擅长会议纪要")], memory.Revision)));
        Assert.Equal("擅长会议纪要", (await first.GetAsync<UserBusinessMemoryResponse>("/api/milanor/me/business-memory")).Items.Single().Content);
        // Sending the original revision again, now stale, fails with concurrency_conflict and
        // leaves the saved item in place.
        await first.FailAsync(HttpStatusCode.Conflict, "concurrency_conflict", HttpMethod.Put, "/api/milanor/me/business-memory",
            new UpdateUserBusinessMemoryRequest(true, false, [], memory.Revision));
        Assert.Equal(memory.Revision + 1, saved.Revision);
    }

    [Fact]
    public async Task Operations_console_is_for_operators_who_manage_actors_reviews_templates_and_rules()
    {
        var user = await ServerApi.RegisterAsync(server, Name("user"));
        // An ordinary account is told access is not granted, and the overview endpoint answers
        // 403.
        Assert.False((await user.GetAsync<OperationsAccessResponse>("/api/milanor/operations/access")).Granted);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.Http.GetAsync("/api/milanor/operations/overview")).StatusCode);

        var operatorApi = await ServerApi.OperatorAsync(server);
        Assert.True((await operatorApi.GetAsync<OperationsAccessResponse>("/api/milanor/operations/access")).CanManageAccess);
        var risky = await user.PublishRiskyAsync();
        Assert.Equal("PendingReview", risky.Status);
        Assert.True((await operatorApi.GetAsync<OperationsOverviewResponse>("/api/milanor/operations/overview")).TotalTasks > 0);
        // An empty status filter lists tasks in any state, including the one awaiting review.
        Assert.Contains(await operatorApi.GetAsync<List<OperationsTaskResponse>>("/api/milanor/operations/tasks?status="), task => task.Id == risky.Id);
        Assert.Contains(await operatorApi.GetAsync<List<AuditResponse>>($"/api/milanor/operations/audit?taskId={risky.Id}"), entry => entry.Action == "TaskCreated");

        // The automated review decides manual_review, which opens the pending human action fetched
        // next.
        var review = await operatorApi.PostAsync<OperationsTaskReviewResponse>($"/api/milanor/operations/automation/tasks/{risky.Id}/review", new OperationsTaskReviewRequest(risky.Id));
        Assert.Equal("manual_review", review.Decision);
        var action = (await operatorApi.GetAsync<List<HumanActionRequestResponse>>("/api/milanor/operations/human-actions?status=Pending")).Single(item => item.TaskId == risky.Id);
        // Resolving that action with Approved true moves the task on to VersionConfirmed.
        await operatorApi.PostAsync<HumanActionRequestResponse>($"/api/milanor/operations/human-actions/{action.Id}/resolve", new ResolveHumanActionRequest("{}", true, Approved: true));
        Assert.Equal("VersionConfirmed", (await user.GetAsync<TaskResponse>($"/api/milanor/tasks/{risky.Id}")).Status);

        var staffId = Name("staff");
        // The staff actor gets the Operator role but only the two view permissions, so it can open
        // the console yet is refused the actor list.
        await operatorApi.PostAsync<ActorResponse>("/api/milanor/operations/actors", new CreateActorRequest(staffId, "Operator", "staff-pass-1"));
        await operatorApi.PostAsync<ActorPermissionResponse>($"/api/milanor/operations/actors/{staffId}/permissions", new GrantPermissionRequest("ViewOperations", true));
        await operatorApi.PostAsync<ActorPermissionResponse>($"/api/milanor/operations/actors/{staffId}/permissions", new GrantPermissionRequest("ViewOperationsPage", true));
        var staff = server.CreateClient();
        var login = await ServerApi.Read<LoginResponse>(await staff.PostAsJsonAsync("/api/milanor/auth/login", new LoginRequest(staffId, "staff-pass-1")));
        staff.DefaultRequestHeaders.Authorization = new("Bearer", login.AccessToken);
        Assert.True((await ServerApi.Read<OperationsAccessResponse>(await staff.GetAsync("/api/milanor/operations/access"))).Granted);
        Assert.Equal(HttpStatusCode.Forbidden, (await staff.GetAsync("/api/milanor/operations/actors")).StatusCode);

        // The new template reuses the generic template's schema and becomes visible to ordinary
        // users straight away.
        var generic = (await operatorApi.GetAsync<List<TaskTemplateResponse>>("/api/milanor/task-templates")).Single(item => item.Key == "generic");
        var template = await operatorApi.PostAsync<TaskTemplateResponse>("/api/milanor/operations/task-templates", new TaskTemplateUpsertRequest("proofread", "校对任务", generic.Schema));
        Assert.Contains(await user.GetAsync<List<TaskTemplateResponse>>("/api/milanor/task-templates"), item => item.Id == template.Id);

        var current = await operatorApi.GetAsync<WithdrawalPolicyConfigurationResponse>("/api/milanor/operations/withdrawal-rules");
        // Of these positional values the test checks only that 1000 reaches users as
        // MaximumPerRequest and that the revision goes up by one.
        var updated = await ServerApi.Read<WithdrawalPolicyConfigurationResponse>(await operatorApi.SendAsync(HttpMethod.Put, "/api/milanor/operations/withdrawal-rules",
            new UpdateWithdrawalPolicyConfigurationRequest(current.Revision, true, 5m, 1000m, 3000m, 2, 1, 1, 3, true, "00:00", "23:59", "调整额度")));
        Assert.Equal(1000m, (await user.GetAsync<WithdrawalRulesResponse>("/api/milanor/balance/withdrawal-rules")).MaximumPerRequest);
        Assert.Equal(current.Revision + 1, updated.Revision);
    }

    [Fact]
    public async Task Queued_reviews_are_claimed_carried_out_and_completed()
    {
        var risky = await (await ServerApi.RegisterAsync(server, Name("user"))).PublishRiskyAsync();
        var operatorApi = await ServerApi.OperatorAsync(server);
        // Queuing returns the run in Queued state, and the work happens in the background.
        var queued = await operatorApi.PostAsync<AgentRunResponse>($"/api/milanor/operations/automation/tasks/{risky.Id}/queue-review", new { });
        Assert.Equal("Queued", queued.Status);
        AgentRunDetailResponse run;
        // Polls the run list every 200 ms, at most 50 times (about ten seconds), until the queued
        // run reports Completed; run keeps the last fetch for the assertion after the loop.
        for (var wait = 0; (run = (await operatorApi.GetAsync<List<AgentRunDetailResponse>>("/api/milanor/operations/agent-usage/runs"))
            .Single(item => item.RunId == queued.Id)).Status != "Completed" && wait < 50; wait++)
            await Task.Delay(200);
        Assert.Equal("Completed", run.Status);
        // The finished background run leaves a pending human action for the task, the same outcome
        // as the direct review in the console test.
        Assert.Contains(await operatorApi.GetAsync<List<HumanActionRequestResponse>>("/api/milanor/operations/human-actions?status=Pending"), item => item.TaskId == risky.Id);
    }

    [Fact]
    public async Task Tokens_of_deactivated_and_deleted_accounts_are_refused()
    {
        var deactivated = await ServerApi.RegisterAsync(server, Name("off"));
        var deleted = await ServerApi.RegisterAsync(server, Name("del"));
        var operatorApi = await ServerApi.OperatorAsync(server);
        // Deactivates one account by PATCH and deletes the other, which answers 204.
        await ServerApi.Read<ActorSummaryResponse>(await operatorApi.SendAsync(HttpMethod.Patch, $"/api/milanor/operations/actors/{deactivated.ActorId}", new UpdateActorRequest(IsActive: false)));
        Assert.Equal(HttpStatusCode.NoContent, (await operatorApi.SendAsync(HttpMethod.Delete, $"/api/milanor/operations/actors/{deleted.ActorId}", null)).StatusCode);
        // Tokens issued before either change are refused as session_expired, for a write and a
        // read alike.
        await deactivated.FailAsync(HttpStatusCode.Unauthorized, "session_expired", HttpMethod.Post, "/api/milanor/balance/topup", new TopUpRequest(10m));
        await deleted.FailAsync(HttpStatusCode.Unauthorized, "session_expired", HttpMethod.Get, "/api/milanor/balance", null);
    }

    [Fact]
    public async Task Delivery_files_are_uploaded_submitted_and_downloaded_with_their_digest()
    {
        var requester = await ServerApi.RegisterAsync(server, Name("req"));
        var supplier = await ServerApi.RegisterAsync(server, Name("sup"));
        var task = await requester.PublishAsync("整理报销单", 12m);
        // The claim response carries the supplier's single assignment, whose id the upload and
        // submission require.
        var assignment = (await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/claim", new ClaimTaskRequest(supplier.ActorId))).Assignments.Single();
        var bytes = "报销单汇总"u8.ToArray();
        // The upload uses key upload-1, so the receipt lookup at the end can find the artifact by
        // that key.
        var upload = await supplier.PostAsync<DeliveryArtifactUploadResponse>($"/api/milanor/desktop/tasks/{task.Id}/artifacts",
            new UploadDeliveryArtifactRequest(assignment.Id, "summary.txt", Convert.ToBase64String(bytes)), "upload-1");
        // The server reports the digest as lowercase hex of the SHA-256 of the uploaded bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), upload.Sha256);
        // The requester is not the assignee, so its upload is refused with 403.
        await requester.FailAsync(HttpStatusCode.Forbidden, "forbidden", HttpMethod.Post, $"/api/milanor/desktop/tasks/{task.Id}/artifacts",
            new UploadDeliveryArtifactRequest(assignment.Id, "x.txt", Convert.ToBase64String(bytes)));
        // Submitting a file reference to an artifact id that was never uploaded fails validation.
        await supplier.FailAsync(HttpStatusCode.BadRequest, "validation_failed", HttpMethod.Post, $"/api/milanor/desktop/tasks/{task.Id}/submission",
            new SubmitDeliveryRequest(supplier.ActorId, assignment.Id, "见附件", [new DeliveryArtifactRequest("file", "x", $"/api/milanor/desktop/tasks/{task.Id}/artifacts/{Guid.NewGuid():N}")]));

        // The metadata claims a forged Sha256; the check below shows the server records its own
        // digest under the sha256 key.
        var submitted = await supplier.PostAsync<TaskResponse>($"/api/milanor/desktop/tasks/{task.Id}/submission",
            new SubmitDeliveryRequest(supplier.ActorId, assignment.Id, "见附件", [new DeliveryArtifactRequest("file", upload.Name, upload.Uri, null, "{\"Sha256\":\"forged\"}")]));
        var artifact = submitted.Submissions.Single().Artifacts.Single();
        Assert.Equal(upload.Sha256, JsonDocument.Parse(artifact.MetadataJson).RootElement.GetProperty("sha256").GetString());
        // The requester can download the submitted file and gets the same bytes, while an outsider
        // is refused at the end.
        Assert.Equal(bytes, await requester.Http.GetByteArrayAsync(artifact.Uri));
        // Looking up the operation key upload-1 returns a receipt naming the artifact it produced.
        var receipt = await supplier.PostAsync<DesktopOperationReceiptResponse>("/api/milanor/desktop/operation-receipts/read", new DesktopOperationReceiptRequest("upload-1", true));
        Assert.Equal(upload.Id, receipt.ArtifactId);
        var outsider = await ServerApi.RegisterAsync(server, Name("out"));
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.Http.GetAsync(artifact.Uri)).StatusCode);
    }
}

internal static class RiskyTasks
{
    /// <summary>A draft whose text trips the risk keywords, so it is published into manual review.</summary>
    public static async Task<TaskResponse> PublishRiskyAsync(this ServerApi api)
    {
        // The requirement fields match those ServerApi.PublishAsync sends, so the title and
        // description text are what differ.
        var requirements = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["modality"] = "online", ["goal"] = "测试", ["time_window"] = "2030-01-05 09:00 至 2030-01-05 18:00", ["acceptance_criteria"] = "报告"
        });
        var validation = await api.PostAsync<TaskDraftValidationResponse>("/api/milanor/desktop/task-drafts/validate",
            new TaskDraftRequest("找黑客测试网站", "请黑客帮忙测试我们的网站安全", RequirementsJson: requirements));
        // Publishes the validated draft with the hash exactly as returned, and fails unless the
        // decision is manual_review.
        var published = await api.PostAsync<PublishTaskDraftResponse>("/api/milanor/desktop/task-drafts/publish", new PublishTaskDraftRequest(validation.Draft, validation.DraftHash, true));
        Assert.Equal("manual_review", published.Decision);
        return published.Task!;
    }
}
