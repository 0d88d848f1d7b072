/*
 * Tests the task center and task detail screens with several shells, each over its own state
 * folder and signed in as a new account. Setup such as publishing goes through API clients using
 * this file's PublishAsync. Actions go through TaskDetailViewModel commands via RunAsync, which
 * checks that the command is offered, waits for it to finish and compares the status text. Files
 * reach the view model through its non-public hooks, called by reflection instead of through file
 * pickers. OpenAsync replaces the shell's current page, so a detail is reopened after the other
 * party acts in order to see fresh state.
 */
using System.Reflection;
using System.Windows.Input;
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;
using Xunit;

namespace BraneRen.Milanor.Client.Avalonia.Tests;

[Collection(nameof(DesktopCollection))]
public sealed class TaskScreensTests(DesktopFixture desktop)
{
    /// <summary>
    /// Shorthand for the many API calls that take a token.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public Task Task_center_filters_mine_pages_available_tasks_and_searches() => desktop.RunAsync(async () =>
    {
        using var requester = await desktop.SignInAsync(DesktopFixture.NewActor("req"), register: true);
        var batch = DesktopFixture.NewActor("资料");
        var published = new List<TaskResponse>();
        // Twenty-two tasks under a unique batch prefix are enough for the available list to report
        // HasMore on its first page.
        for (var index = 0; index < 22; index++) published.Add(await PublishAsync(requester, $"{batch} 整理 {index}"));
        using var shell = desktop.NewShell(out _);
        var actor = DesktopFixture.NewActor("sup");
        await DesktopFixture.SignInAsync(shell, actor, register: true);
        using var api = await desktop.SignInAsync(actor);
        // A task the supplier publishes itself must show under "mine", not under available tasks.
        var own = await PublishAsync(api, "自己发布的任务");
        var claimed = published[^1];
        // The last published task is requested by the supplier, so it counts as one of the
        // supplier's own tasks.
        await api.RequestAssignmentAsync(claimed.Id, actor, null, null, Guid.NewGuid().ToString("N"), None);

        shell.ShowTaskCenterCommand.Execute(null);
        var center = Assert.IsType<TaskCenterViewModel>(shell.CurrentPage);
        // MyTasks.Count == 2 means the self-published task plus the requested one.
        await DesktopFixture.WaitUntilAsync(() => center.MyTasks.Count == 2 && center.HasMore, () => center.AvailableTasksEmptyText);
        // Changing MineFilter narrows MyTasks at once, so the assertions that follow need no wait.
        center.MineFilter = "我发布的";
        Assert.Equal(own.Id, Assert.Single(center.MyTasks).Id);
        center.MineFilter = "我接取的";
        Assert.Equal(claimed.Id, Assert.Single(center.MyTasks).Id);
        Assert.DoesNotContain(center.AvailableTasks, card => card.Id == own.Id || card.Id == claimed.Id);

        var firstPage = center.AvailableTasks.Count;
        center.LoadMoreCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => center.AvailableTasks.Count > firstPage, () => center.StatusText);
        // The first published task is expected once more tasks have loaded.
        Assert.Contains(center.AvailableTasks, card => card.Id == published[0].Id);

        center.SearchQuery = "线上 整理资料";
        center.SearchCommand.Execute(null);
        // The wait ends on either outcome, so a search error fails at the StartsWith check with
        // its status text shown.
        await DesktopFixture.WaitUntilAsync(() => center.StatusIsSuccess || center.StatusIsError, () => center.AvailableTasksEmptyText);
        Assert.StartsWith("当前已找到", center.StatusText);
        Assert.All(center.AvailableTasks, card => Assert.Contains("任务方式匹配", card.MatchNote));

        center.AvailableTasks[0].OpenDetailCommand.Execute(null);
        // Opening a card replaces the shell's current page with that task's detail.
        Assert.Equal(center.AvailableTasks[0].Id, Assert.IsType<TaskDetailViewModel>(shell.CurrentPage).TaskId);
    });

    [Fact]
    public Task Task_detail_runs_claim_delivery_review_rewards_and_the_requester_actions() => desktop.RunAsync(async () =>
    {
        var (requesterActor, supplierActor, otherActor) = (DesktopFixture.NewActor("req"), DesktopFixture.NewActor("sup"), DesktopFixture.NewActor("alt"));
        using var requesterShell = desktop.NewShell(out var folder);
        using var supplierShell = desktop.NewShell(out _);
        using var otherShell = desktop.NewShell(out _);
        await DesktopFixture.SignInAsync(requesterShell, requesterActor, register: true);
        await DesktopFixture.SignInAsync(supplierShell, supplierActor, register: true);
        await DesktopFixture.SignInAsync(otherShell, otherActor, register: true);
        using var requester = await desktop.SignInAsync(requesterActor);

        // Staged reward: claim, deliver with a file, rework, deliver again, review the first
        // record and download its file, accept, release the manual stage, settle and close.
        var staged = await PublishAsync(requester, "阶段奖励任务", 15m, rewardPolicy: new RewardPolicyDto("Staged", null,
            [new RewardStageDto("draft", "初稿", 1, "DeliveryAccepted", 10m), new RewardStageDto("final", "尾款", 2, "Manual", 5m)]));
        var work = await OpenAsync(supplierShell, staged.Id);
        await RunAsync(work, work.ClaimCommand, "接取成功，任务已加入我的任务。");
        var file = Path.Combine(folder, "交付说明.txt");
        await File.WriteAllTextAsync(file, "第一版交付内容");
        // The hook takes a function that returns paths, standing in for the picker's result.
        await Hook(work, "AddDeliveryFilesAsync", new Func<Task<IReadOnlyList<string>>>(() => Task.FromResult<IReadOnlyList<string>>([file])));
        Assert.Equal("交付说明.txt", Assert.Single(work.PendingArtifacts).Name);
        work.DeliveryContent = "初稿";
        await RunAsync(work, work.SubmitSelectedCommand, "交付已提交，请等待需求方审阅。");
        var review = await OpenAsync(requesterShell, staged.Id);
        (review.Reviewed, review.ReworkReason) = (true, "请补充图表");
        await RunAsync(review, review.RequestReworkCommand, "操作已完成。");
        work = await OpenAsync(supplierShell, staged.Id);
        work.DeliveryContent = "第二稿";
        await RunAsync(work, work.SubmitSelectedCommand, "交付已提交，请等待需求方审阅。");
        review = await OpenAsync(requesterShell, staged.Id);
        // Submissions are picked by Number, so record 1 is the first delivery ("初稿") even after
        // the rework.
        review.SelectedSubmission = review.Submissions.Single(record => record.Value.Number == 1);
        Assert.Equal("初稿", review.ReviewedContent);
        var download = Path.Combine(folder, "下载.txt");
        // SaveReviewedFileAsync receives the managed file choice and a destination path; the saved
        // file must match what was delivered.
        await Hook(review, "SaveReviewedFileAsync", Assert.Single(review.ReviewedFiles, choice => choice.IsManagedFile), download);
        Assert.Equal("第一版交付内容", await File.ReadAllTextAsync(download));
        review.SelectedSubmission = review.Submissions.Single(record => record.Value.Number == 2);
        review.Reviewed = true;
        await RunAsync(review, review.AcceptSelectedCommand, "操作已完成。");
        // Settlement is not offered while the manual stage is still unreleased.
        Assert.False(review.Assignments.Single().CanSettle);
        await RunAsync(review, review.Assignments.Single().Entries.Single(entry => entry.CanRelease).ReleaseCommand, "该阶段已放款。");
        await RunAsync(review, review.Assignments.Single().SettleCommand, "奖励已完成结算。");
        await RunAsync(review, review.CloseTaskCommand, "操作已完成。");
        Assert.Equal("Closed", (await requester.GetTaskAsync(staged.Id, None)).Status);

        // Applications: two suppliers apply, one is approved and then released, the other
        // rejected, and the task is cancelled.
        var applied = await PublishAsync(requester, "报名任务", claim: new ClaimPolicyDto("Apply", "PerPersonOnce", 2));
        foreach (var shell in new[] { supplierShell, otherShell })
        {
            var applicant = await OpenAsync(shell, applied.Id);
            await RunAsync(applicant, applicant.ClaimCommand, "报名已提交，等待需求方挑选。");
        }
        review = await OpenAsync(requesterShell, applied.Id);
        await RunAsync(review, Row(review, supplierActor).ApproveCommand, "已通过该申请。");
        review.ReasonInput = "名额已满";
        await RunAsync(review, Row(review, otherActor).RejectCommand, "已拒绝该申请。");
        // Releasing the approved applicant follows approval, and the task can then be cancelled.
        await RunAsync(review, Row(review, supplierActor).ReleaseCommand, "已退回，名额已释放。");
        await RunAsync(review, review.CancelTaskCommand, "操作已完成。");
        Assert.Equal("Cancelled", (await requester.GetTaskAsync(applied.Id, None)).Status);

        // Contest: both suppliers deliver, one delivery is disputed and answered, the other is
        // picked.
        var contest = await PublishAsync(requester, "比稿任务", 20m, claim: new ClaimPolicyDto("Contest", "Once", 1), rewardPolicy: new RewardPolicyDto("Fixed"));
        foreach (var shell in new[] { supplierShell, otherShell })
        {
            var entrant = await OpenAsync(shell, contest.Id);
            await RunAsync(entrant, entrant.ClaimCommand, "接取成功，任务已加入我的任务。");
            entrant.DeliveryContent = "比稿方案";
            await RunAsync(entrant, entrant.SubmitSelectedCommand, "交付已提交，请等待需求方审阅。");
        }
        review = await OpenAsync(requesterShell, contest.Id);
        review.SelectedWork = review.WorkAssignments.Single(choice => choice.Value.SupplierId == otherActor);
        review.OpenDisputeCommand.Execute(null);
        // Without a reason the dispute fails, which is why this step waits for the error instead
        // of using RunAsync, since RunAsync requires a success status.
        await DesktopFixture.WaitUntilAsync(() => review.DetailStatusIsError);
        Assert.Equal("请填写操作原因或返工要求。", review.DetailStatusText);
        review.ReasonInput = "方案与要求不符";
        await RunAsync(review, review.OpenDisputeCommand, "操作已完成。");
        var disputed = await OpenAsync(otherShell, contest.Id);
        Assert.True(disputed.HasDispute);
        disputed.DisputeStatement = "已按要求交付";
        await RunAsync(disputed, disputed.RespondDisputeCommand, "说明已提交，等待运营裁决。");
        review = await OpenAsync(requesterShell, contest.Id);
        Assert.Contains(review.DisputeStatements, statement => statement.EndsWith("已按要求交付"));
        // Picking one entry marks the other entries as not selected; the API check confirms the
        // picked assignment is Accepted.
        await RunAsync(review, Row(review, supplierActor).PickCommand, "已定标，其余参与自动落选。");
        Assert.Equal("Accepted", (await requester.GetTaskAsync(contest.Id, None)).Assignments.Single(item => item.SupplierId == supplierActor).Status);
    });

    /// <summary>
    /// Waits for the task to be loaded and the loading flag to clear; LoadError is shown if the
    /// task never loads.
    /// </summary>
    private static async Task<TaskDetailViewModel> OpenAsync(ShellViewModel shell, Guid taskId)
    {
        shell.OpenTaskDetail(taskId);
        var detail = Assert.IsType<TaskDetailViewModel>(shell.CurrentPage);
        await DesktopFixture.WaitUntilAsync(() => detail.HasTask && !detail.IsLoading, () => detail.LoadError);
        return detail;
    }

    private static async Task RunAsync(TaskDetailViewModel detail, ICommand command, string status)
    {
        // A command that is not currently offered fails here, with the expected status in the
        // message.
        Assert.True(command.CanExecute(null), "Not offered now: " + status);
        command.Execute(null);
        // The cast assumes every command passed in is an AsyncRelayCommand, whose IsRunning marks
        // the end of its work.
        await DesktopFixture.WaitUntilAsync(() => !((AsyncRelayCommand)command).IsRunning);
        // Comparing a tuple reports both the text and the error flag in one failure message.
        Assert.Equal((status, false), (detail.DetailStatusText, detail.DetailStatusIsError));
    }

    /// <summary>
    /// Assignment rows are matched to a supplier through WorkAssignments, which carry SupplierId.
    /// Single fails if no row or several rows match.
    /// </summary>
    private static AssignmentRowViewModel Row(TaskDetailViewModel detail, string supplier)
        => detail.Assignments.Single(row => detail.WorkAssignments.Any(choice => choice.Value.Id == row.Id && choice.Value.SupplierId == supplier));

    /// <summary>Calls one of the detail's file hooks that the view's file pickers hand paths to.</summary>
    private static Task Hook(TaskDetailViewModel detail, string name, params object[] arguments)
        => (Task)typeof(TaskDetailViewModel).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(detail, arguments)!;

    /// <summary>Publishes an online task through the API, with the template's fields filled.</summary>
    private static async Task<TaskResponse> PublishAsync(MilanorApiClient requester, string title, decimal? reward = null, ClaimPolicyDto? claim = null, RewardPolicyDto? rewardPolicy = null)
    {
        // Only the title, reward and policies vary between calls; the requirements are fixed to an
        // online task.
        var validation = await requester.ValidateDraftAsync(new TaskDraftRequest(title, title + "，交付一份说明文档",
            RequirementsJson: """{"modality":"online","goal":"整理资料","time_window":"2030-01-05 09:00 至 2030-01-05 18:00","acceptance_criteria":"一份文档"}""",
            RewardAmount: reward, ClaimPolicy: claim, RewardPolicy: rewardPolicy), None);
        Assert.True(validation.IsValid, string.Join("；", validation.Issues.Select(issue => issue.Message)));
        // A top-up is made only when validation reports a positive escrow, so tasks without a
        // reward skip it.
        if (validation.EscrowAmount > 0) await requester.TopUpAsync(new TopUpRequest(validation.EscrowAmount), Guid.NewGuid().ToString("N"), None);
        // Publishes exactly the validated draft and its hash.
        return (await requester.PublishDraftAsync(new PublishTaskDraftRequest(validation.Draft, validation.DraftHash, true), Guid.NewGuid().ToString("N"), None)).Task!;
    }
}
