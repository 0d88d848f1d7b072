/*
 * Drives the Milanor HTTP API end to end through one in-memory server that xUnit builds once and
 * shares across all tests in the class, so each test registers its own accounts under randomised
 * names. The ServerApi helper registers accounts and returns per-actor clients whose PublishAsync,
 * GetAsync, PostAsync and FailAsync calls the tests chain in workflow order. The usual order is:
 * publish as requester, claim or apply as supplier, then submit, review, settle, dispute, cancel
 * or close. Task responses carry a Revision that later writes echo back, and an optional last
 * argument sends an idempotency key so a repeated POST replays its first result.
 */
using System.Net;
using System.Net.Http.Json;
using BraneRen.Milanor.Contracts;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace BraneRen.Milanor.Server.Tests;

public class TaskFlowTests(WebApplicationFactory<Program> server) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Appends the first eight hex digits of a hyphen-free GUID, so Name("alice") gives something
    /// like alice3f2a9c1b; unique names keep registrations from colliding on the shared server.
    /// </summary>
    private static string Name(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Register_login_and_a_wrong_password()
    {
        // Logging in below with password-1 succeeds, so the accounts this helper registers use
        // that password.
        var account = await ServerApi.RegisterAsync(server, Name("alice"));
        // A bare client from the factory carries no credentials, which is why the request to
        // tasks/mine at the end is refused with 401.
        var http = server.CreateClient();
        var login = await ServerApi.Read<LoginResponse>(await http.PostAsJsonAsync("/api/milanor/auth/login", new LoginRequest(account.ActorId, "password-1")));
        Assert.Equal(account.ActorId, login.ActorId);
        // ExpiresAt must lie after the moment of checking, so a token issued already expired fails
        // here.
        Assert.True(login.ExpiresAt > DateTimeOffset.UtcNow);

        // A wrong password for an existing actor yields 401, not 400.
        var wrong = await http.PostAsJsonAsync("/api/milanor/auth/login", new LoginRequest(account.ActorId, "password-2"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // Registering an existing actor id again is refused with 400 even when the password
        // matches.
        var taken = await http.PostAsJsonAsync("/api/milanor/auth/register", new RegisterRequest(account.ActorId, "password-1"));
        Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/milanor/tasks/mine")).StatusCode);
    }

    [Fact]
    public async Task Publish_escrows_the_reward_and_tasks_are_listed_and_searched_by_page()
    {
        var requester = await ServerApi.RegisterAsync(server, Name("req"));
        var first = await requester.PublishAsync("整理会议纪要一", 40m);
        var second = await requester.PublishAsync("整理会议纪要二", 60m);
        // Publishing goes straight to VersionConfirmed, the status in which suppliers can claim.
        Assert.Equal("VersionConfirmed", first.Status);
        // With both rewards of 40 and 60 held in escrow, the requester's balance is expected to
        // read zero.
        Assert.Equal(0m, (await requester.GetAsync<BalanceResponse>("/api/milanor/balance")).Balance);
        Assert.Contains(await requester.GetAsync<List<TaskResponse>>("/api/milanor/tasks/mine"), task => task.Id == second.Id);

        var supplier = await ServerApi.RegisterAsync(server, Name("sup"));
        var available = await supplier.GetAsync<List<TaskResponse>>("/api/milanor/tasks/available");
        Assert.Contains(available, task => task.Id == first.Id);
        // Both titles contain the query term and the second argument is 1, so the first page holds
        // one task plus a cursor for the rest.
        var page1 = await supplier.PostAsync<TaskSearchResponse>("/api/milanor/tasks/search", new TaskSearchRequest("会议纪要", 1));
        Assert.Single(page1.Items);
        Assert.NotNull(page1.NextCursor);
        // Passing NextCursor back fetches the next page; comparing ids checks that the cursor
        // advances instead of repeating page one.
        var page2 = await supplier.PostAsync<TaskSearchResponse>("/api/milanor/tasks/search", new TaskSearchRequest("会议纪要", 1, page1.NextCursor));
        Assert.NotEqual(page1.Items[0].Task.Id, page2.Items[0].Task.Id);
    }

    [Fact]
    public async Task First_come_claims_at_once_and_apply_mode_waits_for_approval()
    {
        var requester = await ServerApi.RegisterAsync(server, Name("req"));
        var open = await requester.PublishAsync("翻译一段说明", 20m);
        var supplier = await ServerApi.RegisterAsync(server, Name("sup"));
        // Under the default claim policy a first-come claim takes effect at once, moving the
        // assignment to Claimed and the task to InProgress.
        var claimed = await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{open.Id}/claim", new ClaimTaskRequest(supplier.ActorId));
        Assert.Equal("Claimed", claimed.Assignments.Single().Status);
        Assert.Equal("InProgress", claimed.Status);
        var late = await ServerApi.RegisterAsync(server, Name("late"));
        // The only slot is already taken, so a third actor's claim fails with 400 and the
        // validation_failed code; FailAsync takes the expected status, the error code, the method,
        // the path and the body.
        await late.FailAsync(HttpStatusCode.BadRequest, "validation_failed", HttpMethod.Post, $"/api/milanor/tasks/{open.Id}/claim", new ClaimTaskRequest(late.ActorId));

        // This task needs requester approval, has one slot and PerPersonOnce repeats, so a request
        // to the assignments endpoint only records an application.
        var apply = await requester.PublishAsync("设计一张海报", 30m, new ClaimPolicyDto(Repeat: "PerPersonOnce", SlotCapacity: 1, RequiresRequesterApproval: true));
        var applied = await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{apply.Id}/assignments", new RequestAssignmentRequest(supplier.ActorId, "我做过海报"));
        var assignment = applied.Assignments.Single();
        Assert.Equal("Applied", assignment.Status);
        // The applicant cannot approve their own application and gets 403 with the forbidden code.
        await supplier.FailAsync(HttpStatusCode.Forbidden, "forbidden", HttpMethod.Post,
            $"/api/milanor/tasks/{apply.Id}/assignments/{assignment.Id}/approve", new ApproveAssignmentRequest(supplier.ActorId));
        // Once the requester approves, the application turns into a claim on the slot.
        var approved = await requester.PostAsync<TaskResponse>($"/api/milanor/tasks/{apply.Id}/assignments/{assignment.Id}/approve", new ApproveAssignmentRequest(requester.ActorId));
        Assert.Equal("Claimed", approved.Assignments.Single().Status);
    }

    [Fact]
    public async Task Delivery_is_prechecked_accepted_and_settled_then_closed()
    {
        var requester = await ServerApi.RegisterAsync(server, Name("req"));
        var supplier = await ServerApi.RegisterAsync(server, Name("sup"));
        var task = await requester.PublishAsync("录入一百条数据", 80m);
        var assignment = (await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/claim", new ClaimTaskRequest(supplier.ActorId))).Assignments.Single();
        // Delivery goes through the desktop submission route with one text artifact; the plain
        // route used later accepts a submission with no artifacts.
        var submitted = await supplier.PostAsync<TaskResponse>($"/api/milanor/desktop/tasks/{task.Id}/submission",
            new SubmitDeliveryRequest(supplier.ActorId, assignment.Id, "数据已录入", [new DeliveryArtifactRequest("text", "说明", Content: "共 100 条")]));
        Assert.Equal("Submitted", submitted.Assignments.Single().Status);

        // A rework sends it back; the second submission is prechecked and accepted.
        var reworked = await requester.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/rework",
            new RequestReworkRequest(requester.ActorId, assignment.Id, 1, "缺少第 100 条", submitted.Revision));
        // The rework carries submitted.Revision from the last response and returns the assignment
        // to Claimed so it can be submitted again.
        Assert.Equal("Claimed", reworked.Assignments.Single().Status);
        await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/submission", new SubmitDeliveryRequest(supplier.ActorId, assignment.Id, "已补齐"));
        // Precheck runs after the resubmission and returns a newer Revision, which acceptance must
        // carry.
        var prechecked = await requester.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/precheck", new PrecheckTaskRequest(requester.ActorId, assignment.Id, "格式正确"));
        var accepted = await requester.PostAsync<TaskResponse>($"/api/milanor/desktop/tasks/{task.Id}/acceptance",
            new AcceptTaskRequest(requester.ActorId, assignment.Id, 2, prechecked.Revision));
        // Completed means the work is accepted; the reward is still unpaid until the settlement
        // call below.
        Assert.Equal("Completed", accepted.Status);
        // Settlement pays the accepted reward out of escrow, after which the supplier's balance
        // equals the 80 published.
        var settled = await requester.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/settlement", new SettleRewardRequest(requester.ActorId, assignment.Id));
        Assert.Equal("Settled", settled.RewardStatus);
        Assert.Equal(80m, (await supplier.GetAsync<BalanceResponse>("/api/milanor/balance")).Balance);

        // Closing after settlement leaves the requester at zero, so nothing comes back from escrow
        // once the reward has been paid out.
        var closed = await requester.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/close", new CloseTaskRequest(requester.ActorId));
        Assert.Equal("Closed", closed.Status);
        Assert.Equal(0m, (await requester.GetAsync<BalanceResponse>("/api/milanor/balance")).Balance);
    }

    [Fact]
    public async Task Disputes_are_answered_and_resolved_and_cancelling_refunds_the_escrow()
    {
        var requester = await ServerApi.RegisterAsync(server, Name("req"));
        var supplier = await ServerApi.RegisterAsync(server, Name("sup"));
        var task = await requester.PublishAsync("拍摄产品照片", 50m);
        var assignment = (await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/claim", new ClaimTaskRequest(supplier.ActorId))).Assignments.Single();
        await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/submission", new SubmitDeliveryRequest(supplier.ActorId, assignment.Id, "照片十张"));
        var operatorApi = await ServerApi.OperatorAsync(server);
        // Counters are read before and after because the shared server also holds tasks from other
        // tests, so only the change is meaningful.
        var before = await operatorApi.GetAsync<OperationsOverviewResponse>("/api/milanor/operations/overview");
        var disputed = await requester.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/dispute", new OpenDisputeRequest(requester.ActorId, assignment.Id, "照片模糊"));
        Assert.Equal("Disputed", disputed.Status);
        var after = await operatorApi.GetAsync<OperationsOverviewResponse>("/api/milanor/operations/overview");
        // Opening one dispute must raise Disputed by exactly one and leave AwaitingClose
        // unchanged.
        Assert.Equal((before.AwaitingClose, before.Disputed + 1), (after.AwaitingClose, after.Disputed));
        var dispute = disputed.Disputes.Single();
        // The supplier answers by dispute id before the resolution.
        await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/dispute/respond", new RespondToDisputeRequest(supplier.ActorId, "已按要求拍摄", dispute.Id));
        // Only operations may resolve; the requester is refused.
        await requester.FailAsync(HttpStatusCode.Forbidden, "forbidden", HttpMethod.Post, $"/api/milanor/tasks/{task.Id}/dispute/resolve",
            new ResolveDisputeRequest(requester.ActorId, "自行裁决", false, dispute.Id));
        // The operator's resolution, with the boolean set to true, marks the dispute Resolved.
        var resolved = await operatorApi.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/dispute/resolve",
            new ResolveDisputeRequest(operatorApi.ActorId, "照片可用", true, dispute.Id));
        Assert.Equal("Resolved", resolved.Disputes.Single().Status);

        // A separate task that nobody has claimed is used for cancellation.
        var other = await requester.PublishAsync("整理书架", 25m);
        var cancelled = await requester.PostAsync<TaskResponse>($"/api/milanor/tasks/{other.Id}/cancel", new CancelTaskRequest(requester.ActorId, "不需要了"));
        Assert.Equal("Cancelled", cancelled.Status);
        var balance = await requester.GetAsync<BalanceResponse>("/api/milanor/balance");
        // Cancelling returns the escrowed 25 to the requester as an escrow_refund transaction.
        Assert.Contains(balance.Transactions, entry => entry.Kind == "escrow_refund" && entry.Amount == 25m);
    }

    [Fact]
    public async Task Idempotency_keys_replay_the_receipt_and_stale_revisions_conflict()
    {
        var requester = await ServerApi.RegisterAsync(server, Name("req"));
        var supplier = await ServerApi.RegisterAsync(server, Name("sup"));
        var task = await requester.PublishAsync("校对一篇文章", 15m);
        // The last argument is the idempotency key; the second call with the same key and body
        // replays the first result instead of claiming again, so both carry the same assignment
        // id.
        var first = await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/claim", new ClaimTaskRequest(supplier.ActorId), "claim-key");
        var again = await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/claim", new ClaimTaskRequest(supplier.ActorId), "claim-key");
        Assert.Equal(first.Assignments.Single().Id, again.Assignments.Single().Id);
        // The receipt stored under the key records the operation name, the task id and the
        // revision the first claim produced.
        var receipt = await supplier.PostAsync<DesktopOperationReceiptResponse>("/api/milanor/desktop/operation-receipts/read", new DesktopOperationReceiptRequest("claim-key"));
        Assert.Equal(("ClaimTask", task.Id, first.Revision), (receipt.Operation, receipt.TaskId, receipt.Revision));
        // Reusing the key for a different operation, an application, is refused with 409 and
        // idempotency_conflict instead of being replayed.
        await supplier.FailAsync(HttpStatusCode.Conflict, "idempotency_conflict", HttpMethod.Post, $"/api/milanor/tasks/{task.Id}/assignments",
            new RequestAssignmentRequest(supplier.ActorId), "claim-key");
        // A key never sent has no receipt and gives 404.
        await supplier.FailAsync(HttpStatusCode.NotFound, "not_found", HttpMethod.Post, "/api/milanor/desktop/operation-receipts/read",
            new DesktopOperationReceiptRequest("never-used"));

        var assignment = first.Assignments.Single();
        // The submission moves the task to a newer revision, so first.Revision is stale by the
        // time acceptance is attempted, giving 409 and concurrency_conflict.
        await supplier.PostAsync<TaskResponse>($"/api/milanor/tasks/{task.Id}/submission", new SubmitDeliveryRequest(supplier.ActorId, assignment.Id, "完成"));
        await requester.FailAsync(HttpStatusCode.Conflict, "concurrency_conflict", HttpMethod.Post, $"/api/milanor/desktop/tasks/{task.Id}/acceptance",
            new AcceptTaskRequest(requester.ActorId, assignment.Id, 1, first.Revision));
    }

    [Fact]
    public async Task The_rule_based_assistant_routes_intents_takes_in_tasks_and_finds_work()
    {
        var account = await ServerApi.RegisterAsync(server, Name("chat"));
        // The intent is classified by rules, with no model involved, as task_recruitment.
        var intent = await account.PostAsync<AssistantIntentResponse>("/api/milanor/assistant/intent", new AssistantIntentRequest("帮我找人翻译一份合同"));
        Assert.False(intent.UsedModel);
        Assert.Equal("task_recruitment", intent.Intent);

        // Rule-based intake picks the generic template and still lists fields the text did not
        // supply.
        var intake = await account.PostAsync<TaskIntakeResponse>("/api/milanor/assistant/intake", new TaskIntakeRequest("帮我找人整理一份会议纪要"));
        Assert.True(intake.Analysis.DemoRuleBased);
        Assert.Equal("generic", intake.Template?.Key);
        Assert.NotEmpty(intake.MissingFields);

        var requester = await ServerApi.RegisterAsync(server, Name("req"));
        var task = await requester.PublishAsync("线上整理采访录音", 35m);
        // Given a short skill description, the supplier assistant answers with matches that
        // include the task just published.
        var supplier = await account.PostAsync<SupplierAssistantResponse>("/api/milanor/assistant/supplier", new SupplierAssistantRequest("我能整理录音"));
        Assert.Equal("matches", supplier.Decision);
        Assert.Contains(supplier.Matches, match => match.Task.Id == task.Id);
        // An ordinary account's tool list offers draft_task but not manage_users.
        var tools = await account.GetAsync<List<AssistantToolDefinition>>("/api/milanor/assistant/tools");
        Assert.Contains(tools, tool => tool.Name == "draft_task");
        Assert.DoesNotContain(tools, tool => tool.Name == "manage_users");
    }
}
