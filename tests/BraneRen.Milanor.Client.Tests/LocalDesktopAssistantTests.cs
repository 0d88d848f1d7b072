/*
 * LocalDesktopAssistant is exercised against the in-process server: chat and intent routing,
 * intake drafts kept per account in a drafts folder, the supplier flow from search to claim, and
 * publishing, including recovery when the publish answer is lost. Each assistant gets its own
 * drafts folder under the fixture root.
 */
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;
using Xunit;

namespace BraneRen.Milanor.Client.Tests;

/// <summary>LocalDesktopAssistant: model calls go through the server's desktop inference routes to the model stand-in.</summary>
public class LocalDesktopAssistantTests(ClientFixture fixture) : IClassFixture<ClientFixture>
{
    /// <summary>
    /// A fresh drafts folder per assistant keeps saved drafts from leaking between tests.
    /// </summary>
    private LocalDesktopAssistant Assistant(MilanorApiClient api) => new(api, Path.Combine(fixture.Root, ClientFixture.Id(), "drafts"));

    [Fact]
    public async Task Chat_routes_intents_and_an_intake_draft_is_saved_recovered_and_discarded()
    {
        var api = await fixture.RegisterAsync("asker");
        var assistant = Assistant(api);
        var chat = await assistant.ChatAsync("你好，介绍一下平台", "c-1", [], default);
        // The route is local, the model is the name set in the fixture's route configuration, and
        // the conversation id is echoed back.
        Assert.Equal(("local", "stand-in", false, "c-1"), (chat.InferenceRoute, chat.Model, chat.DemoRuleBased, chat.ConversationId));
        Assert.Contains("你好", chat.Reply);
        var intent = await assistant.RouteIntentAsync(new AssistantIntentRequest("我会剪辑视频，想接单找活"), default);
        Assert.Equal("supplier_discovery", intent.Intent);

        var intake = await assistant.IntakeAsync(new TaskIntakeRequest("帮我找人线上整理会议纪要，预算 50 元"), default);
        // The suggested reward is taken from the budget of 50 stated in the request.
        Assert.Equal(("local", 50m), (intake.Analysis.InferenceRoute, intake.Analysis.SuggestedRewardAmount));
        var saved = await assistant.LoadLatestDraftAsync(default);
        // Intake saves a draft whose id is the intake run id and which is stamped with the
        // signed-in actor.
        Assert.Equal((intake.IntakeRunId, api.ActorId), (saved!.Id, saved.ActorId));
        // Another account's assistant on the same folder sees no draft.
        var other = new LocalDesktopAssistant(await fixture.RegisterAsync("other"), assistant.StateDirectory);
        // Drafts are filtered by actor, so the other account finds none here.
        Assert.Null(await other.LoadLatestDraftAsync(default));
        // Discarding a draft owned by someone else throws UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => other.DiscardDraftAsync(saved.Id, default));
        await assistant.DiscardDraftAsync(saved.Id, default);
        Assert.Null(await assistant.LoadLatestDraftAsync(default));
    }

    [Fact]
    public async Task A_supplier_finds_a_task_and_claims_it()
    {
        var task = await ClientFixture.PublishAsync(await fixture.RegisterAsync("requester"), "线上整理会议纪要", 20m);
        var assistant = Assistant(await fixture.RegisterAsync("supplier"));
        // With no session yet, the first call searches and returns matches.
        var found = await assistant.SupplierAsync(new SupplierAssistantRequest("我能线上整理会议纪要，想找活"), default);
        Assert.Equal("matches", found.Decision);
        Assert.Contains(found.Matches, match => match.Task.Id == task.Id);
        // The second call reuses the session from the first, names the chosen task and sets
        // ConfirmClaim, which leads to the claim.
        var claimed = await assistant.SupplierAsync(new SupplierAssistantRequest("接这个", found.SessionId, SelectedTaskId: task.Id, ConfirmClaim: true), default);
        Assert.Equal(("claimed", "Claimed"), (claimed.Decision, claimed.Task!.Assignments.Single().Status));
    }

    [Fact]
    public async Task Drafts_publish_and_a_lost_answer_is_recovered_from_the_operation_receipt()
    {
        var recorder = new RequestRecorder();
        var api = await fixture.RegisterAsync("publisher", recorder);
        // The top-up of 100 covers both the 20 and the 30 rewards published below.
        await api.TopUpAsync(new TopUpRequest(100m), ClientFixture.Id(), default);
        var assistant = Assistant(api);
        var draft = ClientFixture.Draft("整理会议纪要", 30m);
        // PublishAsync prepares and publishes in a single call.
        var published = await assistant.PublishAsync(new PrepareTaskRequest(api.ActorId!, "翻译产品说明", "翻译产品说明，交付一页 Word 文档",
            20m, RequirementsJson: draft.RequirementsJson), ClientFixture.Id(), default);
        Assert.Equal(("published", "翻译产品说明"), (published.Decision, published.Task!.Title));
        // An empty title and description lead to needs_clarification and create no task.
        var unclear = await assistant.PublishAsync(new PrepareTaskRequest(api.ActorId!, "", "", 20m), ClientFixture.Id(), default);
        Assert.Equal("needs_clarification", unclear.Decision);

        // The draft is validated once, so the same reviewed draft can be published twice.
        var reviewed = await api.ValidateDraftAsync(draft, default);
        var runId = Guid.NewGuid();
        recorder.LoseAnswerOf = "/task-drafts/publish";
        // The server publishes the task, but the client sees only the lost connection.
        await Assert.ThrowsAsync<HttpRequestException>(() => assistant.PublishReviewedAsync(reviewed, runId, ClientFixture.Id(), default));
        // Recovery by the run id finds the publish receipt and returns the task it made.
        var recovered = await assistant.RecoverPublicationAsync(runId, default);
        Assert.Equal(("published", "整理会议纪要"), (recovered!.Decision, recovered.Task!.Title));
        // Publishing the same reviewed draft again reuses its operation id, so no second task is made.
        Assert.Equal(recovered.Task.Id, (await assistant.PublishReviewedAsync(reviewed, runId, ClientFixture.Id(), default)).Task!.Id);
        // Two tasks: the translation task and the recovered one; the unclear request and the
        // repeat publish made none.
        Assert.Equal(2, (await api.ListMineAsync(default)).Count);
        await assistant.DiscardDraftAsync(runId, default);
        // Once the draft is discarded, recovery has nothing to return.
        Assert.Null(await assistant.RecoverPublicationAsync(runId, default));
    }
}
