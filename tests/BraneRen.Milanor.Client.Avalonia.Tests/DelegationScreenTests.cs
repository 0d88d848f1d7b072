/*
 * Runs one full delegation round from the supplier's desktop screen against a daemon host that the
 * test starts itself. The requester side is set up through the API by PublishAsync, which
 * OperationsScreenTests also uses. The supplier claims through the API, and every later step goes
 * through TaskDetailViewModel or through buttons found in MainWindow's visual tree. The order is
 * fixed: the task must be claimed before the detail offers pairing, pairing must finish before a
 * run starts, and a plan must exist before its approve button shows. A fresh API client then reads
 * the task back to check the uploaded artifact.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.VisualTree;
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using BraneRen.Milanor.Client.Avalonia.Views;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;
using BraneRen.Stubs.BraneRenDaemon;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BraneRen.Milanor.Client.Avalonia.Tests;

[Collection(nameof(DesktopCollection))]
public sealed class DelegationScreenTests(DesktopFixture desktop)
{
    /// <summary>A requester tops up and publishes an online task with the given reward.</summary>
    internal static async Task<TaskResponse> PublishAsync(DesktopFixture desktop, string title, decimal reward)
    {
        // Each call registers a new account, so a published task never shares a wallet with one
        // from another call.
        using var requester = await desktop.SignInAsync(DesktopFixture.NewActor("req"), register: true);
        // The wallet is topped up by exactly the reward before validation. The key argument is a
        // fresh GUID on every call.
        await requester.TopUpAsync(new TopUpRequest(reward), Guid.NewGuid().ToString("N"), CancellationToken.None);
        // Serializing a dictionary lets the title be embedded as the goal with proper JSON
        // escaping.
        var requirements = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["modality"] = "online", ["goal"] = title, ["time_window"] = "2030-01-05 09:00 至 2030-01-05 18:00", ["acceptance_criteria"] = "一页纪要"
        });
        var validation = await requester.ValidateDraftAsync(new TaskDraftRequest(title, title + "，交付一页纪要", RequirementsJson: requirements, RewardAmount: reward), CancellationToken.None);
        // The failure message joins every validation issue, so a rejected draft reports why it was
        // rejected.
        Assert.True(validation.IsValid, string.Join(";", validation.Issues.Select(issue => issue.Message)));
        // Publishes the exact draft and hash that validation returned.
        var published = await requester.PublishDraftAsync(new PublishTaskDraftRequest(validation.Draft, validation.DraftHash, true), Guid.NewGuid().ToString("N"), CancellationToken.None);
        return published.Task!;
    }

    [Fact]
    public async Task A_claimed_task_is_paired_started_approved_imported_and_submitted_through_the_peer()
    {
        // Binding to port 0 lets the OS pick a free loopback port. A new temp folder as the data
        // directory keeps each run separate. LocalPairing is off, so the detail must pair through
        // an explicit offer. The workspace name appears again in the DelegationTarget assertion
        // below.
        await using var daemon = BraneRenDaemonHost.Create(["--urls", "http://127.0.0.1:0", "--Delegation:LocalPairing=false",
            "--Daemon:DataDirectory=" + Directory.CreateTempSubdirectory().FullName, "--Delegation:Workspace=测试工作区"]);
        await daemon.StartAsync();
        // The actual address is read from the server's address feature after StartAsync, because
        // port 0 is only resolved once the server has started.
        var peer = daemon.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // RequestVersionExact makes every call use HTTP/2 with no fallback to an older version.
        using var http = new HttpClient { DefaultRequestVersion = HttpVersion.Version20, DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact };
        // The offer's pairing property is typed into the detail view further down.
        var offer = await (await http.PostAsync(peer + "/delegation/v1/admin/offers", null)).Content.ReadFromJsonAsync<JsonElement>();

        var task = await PublishAsync(desktop, "整理周会纪要", 30m);
        var supplier = DesktopFixture.NewActor("sup");
        await desktop.RunAsync(async () =>
        {
            using var shell = desktop.NewShell(out _);
            await DesktopFixture.SignInAsync(shell, supplier, register: true);
            var window = new MainWindow { DataContext = shell };
            window.Show();
            // The run's plan and result are acted on through the task detail view's buttons.
            Button ViewButton(string content)
            {
                // Layout is refreshed before each search, so buttons that appeared after a state
                // change are in the visual tree. Single fails when no button or several buttons
                // carry that content.
                window.UpdateLayout();
                var button = window.GetVisualDescendants().OfType<Button>().Single(item => content.Equals(item.Content));
                Assert.True(button.IsEffectivelyVisible, content);
                return button;
            }
            using (var api = await desktop.SignInAsync(supplier))
            {
                await api.ClaimAsync(task.Id, supplier, Guid.NewGuid().ToString("N"), CancellationToken.None);
            }
            shell.OpenTaskDetail(task.Id);
            var detail = Assert.IsType<TaskDetailViewModel>(shell.CurrentPage);
            // The describe lambda supplies the notice and status for the timeout message if
            // pairing never becomes available.
            await DesktopFixture.WaitUntilAsync(() => detail.CanPairDelegation, () => detail.DelegationNotice + detail.DetailStatusText);

            detail.DelegationPairing = offer.GetProperty("pairing").GetString()!;
            detail.PairDelegationCommand.Execute(null);
            await DesktopFixture.WaitUntilAsync(() => !detail.DelegationNeedsPairing, () => detail.DelegationNotice);
            // The expected target is a fixed label joined to the --Delegation:Workspace value
            // passed to the daemon.
            Assert.Equal("行之工作区 · 测试工作区", detail.DelegationTarget);

            // The confirmation flag must be set before StartDelegationCommand runs.
            detail.DelegationConfirmed = true;
            detail.StartDelegationCommand.Execute(null);
            await DesktopFixture.WaitUntilAsync(() => detail.HasDelegationPlan, () => detail.DelegationNotice + detail.DelegationState);
            Assert.Contains("整理周会纪要", detail.DelegationPlanSteps);

            // The approve and import steps go through the view's buttons, so the test also checks
            // that each button is visible when its step is due.
            ViewButton("批准执行计划").Command!.Execute(null);
            await DesktopFixture.WaitUntilAsync(() => detail.HasImportableDelegationResult, () => detail.DelegationNotice + detail.DelegationState);
            ViewButton("导入行之成果").Command!.Execute(null);
            await DesktopFixture.WaitUntilAsync(() => detail.HasDelegatedDraft, () => detail.DelegationNotice);
            Assert.Equal("整理周会纪要.md（行之成果，提交时上传）", detail.DelegatedDraftFileLabel);

            // The delegated draft must be marked as reviewed before SubmitSelectedCommand runs.
            detail.ReviewedDelegatedDraft = true;
            detail.SubmitSelectedCommand.Execute(null);
            await DesktopFixture.WaitUntilAsync(() => detail.DelegationState == "本轮成果已提交", () => detail.DetailStatusText + detail.DelegationState);
            using var check = await desktop.SignInAsync(supplier);
            var submitted = await check.GetTaskAsync(task.Id, CancellationToken.None);
            // The stored artifact name is the draft label without its bracketed note.
            Assert.Equal("整理周会纪要.md", submitted.Submissions.Single().Artifacts!.Single().Name);
            window.Close();
        });
    }
}
