/*
 * Checks the operations page's access gate and every one of its tabs. A plain user is denied. The
 * built-in ops-admin then runs each tab's load and write commands through the local RunAsync,
 * which sets the confirmation flag, runs the command, waits for IsBusy to clear and fails on an
 * error status. A staff account is granted operations access and then revoked while its own page
 * is open, which shows that a refresh hides the shell's operations entry.
 */
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using Xunit;

namespace BraneRen.Milanor.Client.Avalonia.Tests;

[Collection(nameof(DesktopCollection))]
public sealed class OperationsScreenTests(DesktopFixture desktop)
{
    /// <summary>
    /// The access check runs asynchronously after navigation, so the helper waits until the page
    /// has left the Checking state and is no longer busy.
    /// </summary>
    private static async Task<OperationsViewModel> OpenAsync(ShellViewModel shell)
    {
        shell.ShowOperationsCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => shell.CurrentPage is OperationsViewModel { IsBusy: false, PageState: not OperationsPageState.Checking });
        return (OperationsViewModel)shell.CurrentPage!;
    }

    [Fact]
    public Task An_operator_loads_and_writes_each_tab_and_a_plain_user_is_refused() => desktop.RunAsync(async () =>
    {
        using (var plain = desktop.NewShell(out _))
        {
            await DesktopFixture.SignInAsync(plain, DesktopFixture.NewActor("plain"), register: true);
            var refused = await OpenAsync(plain);
            Assert.Equal(OperationsPageState.Denied, refused.PageState);
            Assert.False(plain.CanShowOperations);
            refused.LoadTasksCommand.Execute(null);
            // A denied page still accepts commands, but it answers with a status asking the user
            // to reload.
            Assert.Equal("请先重新加载并确认运营访问权限。", refused.StatusText);
        }

        // Publishing a task first gives the task tab a known row to select.
        var task = await DelegationScreenTests.PublishAsync(desktop, "核对一份说明", 10m);
        using var shell = desktop.NewShell(out _);
        await DesktopFixture.SignInAsync(shell, "ops-admin", "ops-admin-pass");
        var page = await OpenAsync(shell);
        Assert.Equal(OperationsPageState.Allowed, page.PageState);
        Assert.True(shell.CanShowOperations && shell.CanOperate);

        async Task RunAsync(AsyncRelayCommand command, bool confirm = false)
        {
            // ConfirmChange is set for every command: false for reads and true for writes that
            // need confirmation.
            page.ConfirmChange = confirm;
            Assert.True(command.CanExecute(null));
            command.Execute(null);
            await DesktopFixture.WaitUntilAsync(() => !page.IsBusy);
            Assert.False(page.StatusIsError, page.StatusText);
        }

        // 任务, 人工处理
        await RunAsync(page.LoadTasksCommand);
        // Task rows expose Id as a string, so the Guid is converted before comparing.
        page.SelectedTask = page.Tasks.Single(row => row.Id == task.Id.ToString());
        await RunAsync(page.LoadTaskDetailCommand);
        Assert.Contains("核对一份说明", page.TaskDetail);
        await RunAsync(page.ReviewTaskCommand);
        Assert.NotEmpty(page.AutomationResult);
        await RunAsync(page.QueuePrecheckCommand);
        // The human-actions status filter is cleared before loading.
        page.HumanStatus = "";
        await RunAsync(page.LoadHumanActionsCommand);

        // 提现
        await RunAsync(page.LoadWithdrawalsCommand);
        await RunAsync(page.ReadWithdrawalRulesCommand);
        page.WithdrawalRulesReason = "运营例行核对";
        // Withdrawal rules have their own confirmation flag, separate from ConfirmChange.
        page.ConfirmWithdrawalRulesChange = true;
        await RunAsync(page.SaveWithdrawalRulesCommand);
        Assert.Equal("提现规则已保存。", page.WithdrawalRulesStatus);

        // 用户
        var actor = DesktopFixture.NewActor("staff");
        (page.NewActorId, page.ActorPassword, page.ActorRole) = (actor, "password-1", "User");
        // The new actor gets a unique name, so the query below returns a single row.
        await RunAsync(page.CreateActorCommand, confirm: true);
        page.ActorQuery = actor;
        await RunAsync(page.LoadActorsCommand);
        page.SelectedActor = page.Actors.Single();
        (page.Permission, page.PermissionGranted) = ("ViewTask", true);
        await RunAsync(page.SetPermissionCommand, confirm: true);
        Assert.Contains(page.ActorPermissions, row => row.Title == "ViewTask");
        await RunAsync(page.GrantOperationsCommand, confirm: true);
        using (var staff = desktop.NewShell(out _))
        {
            // A reload that finds the access revoked hides the shell's operations entry.
            await DesktopFixture.SignInAsync(staff, actor);
            var staffPage = await OpenAsync(staff);
            Assert.True(staffPage.IsAccessAllowed && staff.CanShowOperations);
            // The revoke is issued from the admin page while the staff page is still open, so only
            // a refresh can reveal the change.
            await RunAsync(page.RevokeOperationsCommand, confirm: true);
            staffPage.RefreshCommand.Execute(null);
            await DesktopFixture.WaitUntilAsync(() => staffPage is { IsBusy: false, PageState: OperationsPageState.Denied });
            Assert.False(staff.CanShowOperations);
        }

        // 模型配置, 任务模板
        await RunAsync(page.LoadConfigurationCommand);
        Assert.Contains("可用", page.ModelStatus);
        Assert.DoesNotContain("\\u", page.PurposePrompts);
        await RunAsync(page.SaveConfigurationCommand, confirm: true);
        await RunAsync(page.LoadTemplatesCommand);
        (page.TemplateKey, page.TemplateName) = (DesktopFixture.NewActor("tpl"), "运营测试模板");
        await RunAsync(page.SaveTemplateCommand, confirm: true);
        Assert.Contains(page.Templates, row => row.Title.StartsWith("运营测试模板"));

        // 系统公告
        (page.MessageTitle, page.MessageBody, page.MessageAudience) = ("维护通知", "今晚维护", "role:SuperAdmin");
        // The audience is addressed as a role: prefix followed by a role name.
        await RunAsync(page.CreateMessageCommand, confirm: true);
        page.SelectedMessage = page.Messages.First(row => row.Title.StartsWith("维护通知"));
        await RunAsync(page.DeactivateMessageCommand, confirm: true);
        // Deactivating a message changes its row title, which is how the test tells the state.
        Assert.Contains("停用", page.Messages.First(row => row.Title.StartsWith("维护通知")).Title);

        // 平台奖励, 模型用量, 审计
        (page.RewardEvent, page.RewardTitle, page.RewardAmount, page.RewardEnabled) = ("CompleteTask", "完成奖励", "1", false);
        // The reward rule is saved disabled, and the save must still list it.
        await RunAsync(page.SaveRewardCommand, confirm: true);
        Assert.Contains(page.RewardRules, row => row.Title.StartsWith("完成奖励"));
        await RunAsync(page.LoadGrantsCommand);
        await RunAsync(page.LoadUsageCommand);
        Assert.NotEmpty(page.UsageSummary);
        await RunAsync(page.LoadAuditCommand);
        Assert.NotEmpty(page.Audit);
        await RunAsync(page.LoadOutboxCommand);
    });
}
