/*
 * Headless desktop tests that drive the Milanor client's view models against the live server from
 * DesktopFixture. They cover saved-session startup, the service address, business memory and
 * auto-approve settings, profile editing with an avatar, wallet top-ups, withdrawals and
 * transaction paging, and the unread-message count. Each body runs on the UI thread through
 * desktop.RunAsync, builds a shell over its own state folder with a fresh account, and polls with
 * WaitUntilAsync because commands complete asynchronously. Arranging steps outside the screen
 * under test go through signed-in API clients from desktop.SignInAsync. The fixture is shared
 * across the collection, so the server also holds other tests' data.
 */
using System.Net;
using System.Net.Sockets;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using BraneRen.Milanor.Contracts;
using Xunit;

namespace BraneRen.Milanor.Client.Avalonia.Tests;

/// <summary>
/// Joining the collection shares one DesktopFixture with the collection's other classes, and xUnit
/// does not run classes of one collection in parallel.
/// </summary>
[Collection(nameof(DesktopCollection))]
public sealed class AccountScreensTests(DesktopFixture desktop)
{
    [Fact]
    public Task A_saved_session_opens_the_main_window_at_start_and_a_refused_one_falls_back_to_the_login_form() => desktop.RunAsync(async () =>
    {
        // The first shell registers and saves its session in directory. A second shell over the
        // same session file then starts from what was saved.
        var actor = DesktopFixture.NewActor("back");
        string directory;
        using (var first = desktop.NewShell(out directory)) await DesktopFixture.SignInAsync(first, actor, register: true);
        var store = new DesktopSessionStore(Path.Combine(directory, "desktop-session.json"));
        // The store keeps a token only under DPAPI; elsewhere the login form starts with the saved account.
        using (var restored = new ShellViewModel(store))
        {
            if (OperatingSystem.IsWindows()) await DesktopFixture.WaitUntilAsync(() => restored.IsAuthenticated, () => restored.Login.StatusText);
            else Assert.False(restored.IsAuthenticated);
            // On either platform, the login form keeps the saved account id.
            Assert.Equal(actor, restored.Login.ActorId);
        }

        // The file is overwritten with a token the server does not accept. On Windows the shell
        // tries it and shows an error, and on every platform it ends up unauthenticated.
        store.Save(new DesktopSession { ApiBaseUrl = desktop.ServerUrl, ActorId = actor, AccessToken = "revoked", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) });
        using var refused = new ShellViewModel(store);
        if (OperatingSystem.IsWindows()) await DesktopFixture.WaitUntilAsync(() => refused.Login.StatusIsError);
        Assert.False(refused.IsAuthenticated);
    });

    [Fact]
    public Task The_service_address_is_tested_and_saved_in_settings_and_an_unreachable_one_is_reported_at_login() => desktop.RunAsync(async () =>
    {
        // Binding port 0 and stopping the listener right away yields a loopback address on which
        // nothing listens, which serves as the unreachable case.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        var actor = DesktopFixture.NewActor("addr");
        using var shell = desktop.NewShell(out var directory);
        await DesktopFixture.SignInAsync(shell, actor, register: true);
        // The first connection test uses the saved, working address and must report success before
        // the closed address is tried.
        shell.ShowSettingsCommand.Execute(null);
        var settings = Assert.IsType<SettingsViewModel>(shell.CurrentPage);
        settings.TestConnectionCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => settings.StatusText.StartsWith("连接正常"), () => settings.StatusText);
        settings.ApiBaseUrl = closed;
        settings.TestConnectionCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => settings.StatusIsError, () => settings.StatusText);

        // Saving the unreachable address signs the shell out and writes the address to both the
        // login form and the session file.
        settings.SaveCommand.Execute(null);
        Assert.False(shell.IsAuthenticated);
        Assert.Equal(closed, shell.Login.ApiBaseUrl);
        Assert.Equal(closed, new DesktopSessionStore(Path.Combine(directory, "desktop-session.json")).Load().ApiBaseUrl);
        // The register command runs on until the session it opened has started.
        await DesktopFixture.WaitUntilAsync(() => shell.Login.SubmitCommand.CanExecute(null));
        // The toggle switches the form away from the register mode used earlier, so the submit is
        // a login attempt against the closed address.
        shell.Login.ToggleModeCommand.Execute(null);
        shell.Login.Password = "password-1";
        shell.Login.SubmitCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => shell.Login.StatusIsError && !shell.Login.IsBusy);
        // The status shows the fixed message for an unreachable service, not a refused sign-in.
        Assert.Equal("无法连接共工服务，请检查网络或服务地址。", shell.Login.StatusText);
    });

    [Fact]
    public Task The_profile_refuses_a_taken_name_then_saves_a_free_one_and_an_avatar() => desktop.RunAsync(async () =>
    {
        // Another account first takes the nickname N plus its own id through the API, so this
        // shell's later attempt to use that name is refused.
        var other = DesktopFixture.NewActor("name");
        using (var api = await desktop.SignInAsync(other, register: true))
            await api.UpdateProfileAsync(other, "N" + other, Guid.NewGuid().ToString("N"), CancellationToken.None);
        var actor = DesktopFixture.NewActor("prof");
        using var shell = desktop.NewShell(out var directory);
        await DesktopFixture.SignInAsync(shell, actor, register: true);
        shell.ShowProfileCommand.Execute(null);
        var profile = Assert.IsType<ProfileViewModel>(shell.CurrentPage);
        await DesktopFixture.WaitUntilAsync(() => !profile.IsLoading);

        profile.EditCommand.Execute(null);
        profile.NicknameDraft = "N" + other;
        profile.SaveProfileCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => !profile.SavingProfile);
        // A refused save keeps the form in edit mode with an error status. The free name is saved
        // next and appears in the shell's label.
        Assert.True(profile.StatusIsError && profile.IsEditing, profile.StatusText);
        profile.NicknameDraft = "N" + actor;
        profile.SaveProfileCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => !profile.SavingProfile);
        Assert.Equal("N" + actor, profile.DisplayName);
        Assert.Equal("已登录：N" + actor, shell.ActorLabel);

        var avatar = Path.Combine(directory, "avatar.png");
        // Bytes from the base64 literal are written to avatar.png in the shell's state folder and
        // uploaded from there.
        await File.WriteAllBytesAsync(avatar, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        await profile.UploadAvatarAsync(avatar);
        Assert.True(profile.HasAvatar, profile.StatusText);
    });

    [Fact]
    public Task Settings_save_business_memory_and_the_auto_approve_preference() => desktop.RunAsync(async () =>
    {
        var actor = DesktopFixture.NewActor("set");
        using var shell = desktop.NewShell(out _);
        await DesktopFixture.SignInAsync(shell, actor, register: true);
        shell.ShowSettingsCommand.Execute(null);
        var settings = Assert.IsType<SettingsViewModel>(shell.CurrentPage);
        // Both sections must finish loading before they are edited. The saves are awaited by
        // waiting for the same two flags to turn true again.
        await DesktopFixture.WaitUntilAsync(() => settings.CanEditMemory && settings.CanEditPreferences);
        settings.ShowMemorySectionCommand.Execute(null);
        // Each line of Skills becomes its own memory item under skills, read back in order with
        // the service area after them.
        settings.Skills = "视频剪辑\n海报设计";
        settings.ServiceArea = "上海";
        settings.SaveMemoryCommand.Execute(null);
        settings.AutoApproveApplications = true;
        settings.SavePreferencesCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => settings.CanEditMemory && settings.CanEditPreferences);

        // Reading back through a separate API client confirms that the settings reached the
        // server.
        using var api = await desktop.SignInAsync(actor);
        var memory = await api.GetBusinessMemoryAsync(CancellationToken.None);
        Assert.Equal(["skills:视频剪辑", "skills:海报设计", "service_area:上海"], memory.Items.Select(item => item.Category + ":" + item.Content));
        Assert.True((await api.GetPreferencesAsync(actor, CancellationToken.None)).AutoApproveApplications);
    });

    [Fact]
    public Task The_wallet_tops_up_withdraws_drops_a_refused_request_resends_a_cut_off_one_after_sign_in_and_filters_and_pages_transactions() => desktop.RunAsync(async () =>
    {
        var actor = DesktopFixture.NewActor("wal");
        using var shell = desktop.NewShell(out _);
        await DesktopFixture.SignInAsync(shell, actor, register: true);
        shell.ShowWalletCommand.Execute(null);
        var wallet = Assert.IsType<WalletViewModel>(shell.CurrentPage);
        // Waits for the wallet to be idle both before and after running the command, so one
        // command does not start while another is busy.
        async Task RunAsync(AsyncRelayCommand command)
        {
            await DesktopFixture.WaitUntilAsync(() => !wallet.IsBusy);
            command.Execute(null);
            await DesktopFixture.WaitUntilAsync(() => !wallet.IsBusy);
        }
        // Worked balance: topping up 100 gives 100.00, withdrawing 30 leaves 70.00, and the later
        // request for 80 exceeds the 70 available.
        wallet.TopUpAmount = "100";
        wallet.DemoTopUp = true;
        await RunAsync(wallet.TopUpCommand);
        Assert.Equal("100.00 CNY", wallet.BalanceText);
        wallet.Amount = "30";
        wallet.AccountNote = "尾号 1234";
        wallet.Confirmed = true;
        await RunAsync(wallet.WithdrawCommand);
        Assert.Equal("提现申请已提交给负责人处理。", wallet.StatusText);
        Assert.Equal("70.00 CNY", wallet.BalanceText);

        // A request the server refuses is dropped, so the form can be edited again.
        wallet.Amount = "80";
        wallet.Confirmed = true;
        await RunAsync(wallet.WithdrawCommand);
        Assert.Equal("可提现余额不足。", wallet.StatusText);
        Assert.False(wallet.IsWithdrawalRetryPending);
        Assert.True(wallet.CanEditWithdrawal);

        // A request cut off by an ended session stays saved and is read back after signing in again.
        using (var api = await desktop.SignInAsync(actor))
            for (var i = 0; i < 20; i++) await api.TopUpAsync(new TopUpRequest(1), Guid.NewGuid().ToString("N"), CancellationToken.None);
        // Twenty top-ups of 1 raise the balance to 90. An operations admin then deactivates the
        // account, so the next withdrawal is cut off by the ended session.
        using var operations = await desktop.SignInAsync("ops-admin", "ops-admin-pass");
        await operations.UpdateActorAsync(actor, new UpdateActorRequest(IsActive: false), Guid.NewGuid().ToString("N"), CancellationToken.None);
        // The form still holds the amount 80. The command is not awaited here, only waited on
        // until the shell signs out.
        wallet.Confirmed = true;
        wallet.WithdrawCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => !shell.IsAuthenticated);
        // After reactivation and a new sign-in, the fresh wallet page finds the saved request
        // pending. Resending it takes 80 from 90, leaving 10.00.
        await operations.UpdateActorAsync(actor, new UpdateActorRequest(IsActive: true), Guid.NewGuid().ToString("N"), CancellationToken.None);
        await DesktopFixture.SignInAsync(shell, actor);
        shell.ShowWalletCommand.Execute(null);
        wallet = Assert.IsType<WalletViewModel>(shell.CurrentPage);
        await DesktopFixture.WaitUntilAsync(() => !wallet.IsBusy && wallet.HasWithdrawals);
        Assert.True(wallet.IsWithdrawalRetryPending, wallet.StatusText);
        await RunAsync(wallet.WithdrawCommand);
        Assert.False(wallet.IsWithdrawalRetryPending, wallet.StatusText);
        Assert.Equal("10.00 CNY", wallet.BalanceText);

        // There are 23 transactions: the top-up of 100, the withdrawal of 30, twenty top-ups and
        // the withdrawal of 80. The second page holds 3 of them, so a page holds 20.
        Assert.Equal("第 1 页 · 共 23 条", wallet.PageText);
        await RunAsync(wallet.NextPageCommand);
        Assert.Equal(3, wallet.Transactions.Count);
        // Filtering to withdrawals leaves only the two that went through.
        wallet.Kind = "withdrawal";
        await RunAsync(wallet.FilterCommand);
        Assert.Equal(2, wallet.Transactions.Count);
        Assert.All(wallet.Transactions, row => Assert.Equal("withdrawal", row.Item.Kind));
    });

    [Fact]
    public Task The_unread_count_shows_in_the_nav_at_sign_in_and_marking_read_clears_it() => desktop.RunAsync(async () =>
    {
        // A task published by its requester and claimed by a supplier yields a notification for
        // the requester, who then signs in through the shell.
        var task = await DelegationScreenTests.PublishAsync(desktop, "核对报销单", 10m);
        var supplier = DesktopFixture.NewActor("sup");
        using (var api = await desktop.SignInAsync(supplier, register: true))
            await api.ClaimAsync(task.Id, supplier, Guid.NewGuid().ToString("N"), CancellationToken.None);
        using var shell = desktop.NewShell(out _);
        await DesktopFixture.SignInAsync(shell, task.RequesterId);
        // Broadcast notices from other tests may be in the feed too.
        await DesktopFixture.WaitUntilAsync(() => shell.UnreadCount > 0);
        // The nav label carries the unread count in parentheses and loses it once everything has
        // been read.
        Assert.Equal($"消息 ({shell.UnreadCount})", shell.MessageLabel);

        shell.ShowNotificationsCommand.Execute(null);
        var messages = Assert.IsType<NotificationsViewModel>(shell.CurrentPage);
        await DesktopFixture.WaitUntilAsync(() => !messages.IsBusy);
        Assert.True(Assert.Single(messages.Items, row => row.Item.TaskId == task.Id).IsUnread);
        // Marking everything read turns this task's row read and clears the count from the label.
        messages.MarkAllReadCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => !messages.IsBusy);
        Assert.False(Assert.Single(messages.Items, row => row.Item.TaskId == task.Id).IsUnread);
        Assert.Equal("消息", shell.MessageLabel);
    });
}
