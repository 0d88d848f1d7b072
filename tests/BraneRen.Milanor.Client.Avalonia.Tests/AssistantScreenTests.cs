using Avalonia.Controls;
using Avalonia.VisualTree;
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using BraneRen.Milanor.Client.Avalonia.Views;
using BraneRen.Milanor.Contracts;
using Xunit;

namespace BraneRen.Milanor.Client.Avalonia.Tests;

[Collection(nameof(DesktopCollection))]
public sealed class AssistantScreenTests(DesktopFixture desktop)
{
    [Fact]
    public Task Messages_route_to_chat_supplier_search_and_intake_and_a_restored_draft_is_published() => desktop.RunAsync(async () =>
    {
        using var shell = desktop.NewShell(out _);
        var actor = DesktopFixture.NewActor("asst");
        await DesktopFixture.SignInAsync(shell, actor, register: true);
        var assistant = Assert.IsType<AssistantViewModel>(shell.CurrentPage);
        string Said() => string.Join(" | ", assistant.Messages.Select(message => message is ChatMessageViewModel chat ? chat.Text : message.GetType().Name)) + " · " + assistant.StatusText;
        async Task SendAsync(string text)
        {
            await DesktopFixture.WaitUntilAsync(() => assistant.CanChangeConversation, Said);
            var count = assistant.Messages.Count;
            assistant.InputText = text;
            assistant.SendCommand.Execute(null);
            await DesktopFixture.WaitUntilAsync(() => assistant.CanChangeConversation && assistant.Messages.Count > count + 1, Said);
        }
        async Task<AssistantViewModel> SignInAgainAsync()
        {
            shell.LogoutCommand.Execute(null);
            await DesktopFixture.SignInAsync(shell, actor);
            var page = Assert.IsType<AssistantViewModel>(shell.CurrentPage);
            await DesktopFixture.WaitUntilAsync(() => page.HasRestorableDraft, () => page.StatusText);
            return page;
        }

        // Chat: the model's reply is shown.
        await SendAsync("你好，今天适合做什么？");
        Assert.Contains("明白了：你好", ((ChatMessageViewModel)assistant.Messages[^1]).Text);
        // Supplier search: a matches card.
        await SendAsync("我想找任务，线上的");
        Assert.IsType<SupplierMatchesMessageViewModel>(assistant.Messages[^1]);
        assistant.NewConversationCommand.Execute(null);

        // Task intake: a follow-up card asks for what the template still misses; the draft is kept
        // on this machine and a later sign-in offers it, here discarded.
        await SendAsync("帮我发布一个线上任务：整理一份行业资料，100元");
        Assert.Single(assistant.Messages.OfType<FollowUpMessageViewModel>());
        Assert.False(assistant.HasSuggestion);
        assistant = await SignInAgainAsync();
        assistant.DiscardSavedDraftCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => !assistant.HasRestorableDraft && assistant.CanChangeConversation, Said);

        // A second draft is restored, its follow-up card answered, and the task published.
        await SendAsync("帮我发布一个线上任务：翻译一页产品说明");
        assistant = await SignInAgainAsync();
        assistant.RestoreDraftCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => !assistant.HasRestorableDraft && assistant.CanChangeConversation, Said);
        Assert.Contains(assistant.Messages.OfType<ChatMessageViewModel>(), message => message.IsUser && message.Text.Contains("翻译一页产品说明"));
        var card = assistant.Messages.OfType<FollowUpMessageViewModel>().Single();
        foreach (var step in card.Steps)
        {
            if (step.ShowDateRange) (step.RangeStartDate, step.RangeEndDate) = (DateTime.Today.AddDays(1), DateTime.Today.AddDays(3));
            else step.Text = "交付中英对照的 Word 文档";
        }
        card.SubmitCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => assistant.HasSuggestion && assistant.CanChangeConversation, Said);

        // The reward stage and tier editors show each row's own values, the choices by their labels.
        var window = new MainWindow { DataContext = shell };
        window.Show();
        T Shown<T>(Func<T, bool> match) where T : Control
        {
            window.UpdateLayout();
            return window.GetVisualDescendants().OfType<T>().Single(item => item.IsEffectivelyVisible && match(item));
        }
        assistant.RewardMode = "Staged";
        assistant.AddRewardStageCommand.Execute(null);
        Assert.Equal("交付验收", Shown<TextBox>(box => box.PlaceholderText == "阶段名称").Text);
        Assert.NotNull(Shown<TextBlock>(block => block.Text == "交付验收后"));
        assistant.RewardMode = "PerUnit";
        assistant.AddRewardTierCommand.Execute(null);
        Shown<TextBox>(box => box.PlaceholderText == "单价").Text = "2";
        Assert.Equal("2", assistant.RewardTiers.Single().UnitAmount);
        window.Close();

        using var api = await desktop.SignInAsync(actor);
        await api.TopUpAsync(new TopUpRequest(100m, "Demo 充值"), Guid.NewGuid().ToString("N"), CancellationToken.None);
        (assistant.SuggestedTitle, assistant.RewardMode, assistant.SuggestedReward) = ("翻译产品说明", "Fixed", "30");
        assistant.PublishCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => assistant.HasPublicationPreview && assistant.CanChangeConversation, Said);
        Assert.Contains("托管 30 CNY", assistant.PublicationReview);
        Assert.DoesNotContain("\\u", assistant.PublicationReview);
        assistant.PublishCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => assistant.CanChangeConversation, Said);
        Assert.True(assistant.StatusIsError, "publishing waits for the confirmation tick");
        assistant.PublicationConfirmed = true;
        assistant.PublishCommand.Execute(null);
        await DesktopFixture.WaitUntilAsync(() => assistant.MyTasks.Any(task => task.Title == "翻译产品说明"), Said);
        Assert.Equal("任务已发布。", assistant.StatusText);
        Assert.False(assistant.HasSuggestion);
    });
}
