using System.Text;
using BraneRen.Core.Billing;
using BraneRen.Core.Collaboration;
using BraneRen.Core.Configuration;
using BraneRen.Core.Interfaces;
using BraneRen.Core.Scheduling;
using Xunit;

namespace BraneRen.Core.Tests;

public class ServicesTests
{
    [Fact]
    public void Config_service_saves_and_reloads_settings_and_keeps_unmodelled_mcp_hub()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cfg", "config.json");
        var service = new ConfigService(path);
        Assert.Equal(AgentWorkspaceModes.Chat, service.LoadConfig().AgentWorkspaceMode);
        File.WriteAllText(path, File.ReadAllText(path).TrimEnd().TrimEnd('}') + ", \"McpHub\": {\"custom\": 1}}");

        var reread = new ConfigService(path);
        reread.UpdateConfig(config => { config.LicenseKey = "KEY-1"; config.TenantId = "t1"; config.AgentWorkspaceMode = "Worktree"; });

        var loaded = new ConfigService(path).LoadConfig();
        Assert.Equal("KEY-1", loaded.LicenseKey);
        Assert.Equal("t1", loaded.TenantId);
        Assert.Equal("worktree", loaded.AgentWorkspaceMode);
        Assert.Equal(DaemonLifecycle.OnDemand, loaded.DaemonLifecycle);
        Assert.Contains("\"custom\": 1", File.ReadAllText(path));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        reread.ClearAccountCredentials();
        Assert.Equal("", new ConfigService(path).LoadConfig().LicenseKey);
    }

    [Fact]
    public void Quota_ledger_reserves_settles_releases_and_denies_over_quota()
    {
        var ledger = new InMemoryQuotaLedger();
        var now = DateTimeOffset.UtcNow;
        ledger.SetPolicy("T1", new UsageQuotaPolicy(DailyTokens: 100, MaxConcurrentRuns: 2));

        Assert.Equal("reserved", ledger.Reserve("t1", "r1", 60, 0, now).Code);
        Assert.Equal("idempotent_replay", ledger.Reserve("t1", "r1", 60, 0, now).Code);
        Assert.Equal("daily_token_quota_exceeded", ledger.Reserve("t1", "r2", 50, 0, now).Code);
        Assert.Equal(40, ledger.Settle("t1", "r1", 40, 0.1m, now).Usage.Tokens);
        Assert.False(ledger.Settle("t1", "r1", 40, 0, now).Allowed);

        Assert.True(ledger.Reserve("t1", "r2", 50, 0, now).Allowed);
        Assert.True(ledger.Reserve("t1", "r3", 1, 0, now).Allowed);
        Assert.Equal("concurrent_quota_exceeded", ledger.Reserve("t1", "r4", 1, 0, now).Code);
        Assert.True(ledger.Release("t1", "r2", now));
        Assert.False(ledger.Release("t1", "r2", now));
        var usage = ledger.GetUsage("t1", now);
        Assert.Equal((41L, 1), (usage.Tokens, usage.ActiveReservations));
    }

    [Fact]
    public void Team_collaboration_leases_paths_per_owner_and_lists_comments()
    {
        var team = new TeamCollaborationService();
        var (granted, _, lease) = team.AcquireLease("w1", "t1", "src/a.cs", "alice", TimeSpan.FromMinutes(5));
        Assert.True(granted);
        var conflict = team.AcquireLease("w1", "t1", "\\src\\a.cs\\", "bob", TimeSpan.FromMinutes(5));
        Assert.Equal(("workspace_path_conflict", "alice"), (conflict.Reason, conflict.Lease!.OwnerId));
        Assert.False(team.ReleaseLease("t1", "w1", "src/a.cs", "bob", lease!.LeaseId));
        Assert.True(team.ReleaseLease("t1", "w1", "src/a.cs", "alice", lease.LeaseId));
        Assert.True(team.AcquireLease("w1", "t1", "src/a.cs", "bob", TimeSpan.FromMinutes(5)).Granted);

        var comment = team.AddComment("t1", "w1", "alice", "src/a.cs", 0, "  check this ");
        Assert.Equal((1, "check this"), (comment.Line, comment.Body));
        Assert.Single(team.ListComments("t1", "w1"));
        Assert.Empty(team.ListComments("t2", "w1"));
    }

    private sealed class EchoTool(string name, bool readOnly) : ITool, IToolReadOnly
    {
        public string Name => name;
        public string Description => "echo";
        public bool IsReadOnly => readOnly;
        public ToolParameters Parameters { get; } = new() { Properties = { ["text"] = new() { Description = "what to echo" } }, Required = ["text"] };
        public Task<ToolResult> ExecuteAsync(Dictionary<string, object?> parameters, CancellationToken cancellationToken = default)
            => Task.FromResult(ToolResult.Ok(content: parameters["text"]?.ToString()));
        public bool IsAvailable() => name != "off";
    }

    [Fact]
    public async Task Tool_registry_serves_available_tools_and_spec_follows_the_tool()
    {
        var registry = new ToolRegistry();
        var echo = new EchoTool("echo", readOnly: true);
        registry.Register(echo);
        registry.Register(new EchoTool("off", readOnly: false));
        Assert.False(registry.TryUpdate(new EchoTool("echo", true), previous: null));
        Assert.Equal(["echo"], registry.GetAvailableTools().Select(t => t.Name));
        var result = await registry.GetTool("echo")!.ExecuteAsync(new() { ["text"] = "hi" });
        Assert.Equal("hi", result.GetOrCreateOutput().ToModelText());

        var spec = ToolSpec.FromTool(echo);
        Assert.Equal(("local:echo", ToolSideEffectClass.ReadOnly, false), (spec.BindingId, spec.SideEffects, spec.RequiresCheckpoint));
        Assert.Equal("text", spec.InputSchema.GetProperty("required")[0].GetString());
        Assert.Equal(ToolSideEffectClass.WriteNonIdempotent, ToolSpec.FromTool(new EchoTool("off", false)).SideEffects);
    }

    [Fact]
    public void Tool_result_output_kind_follows_content_json_artifacts_and_errors()
    {
        Assert.Equal(ToolOutputKind.Text, ToolResult.Ok(content: "x").GetOrCreateOutput().Kind);
        var json = ToolResult.Ok(new { n = 1 }).GetOrCreateOutput();
        Assert.Equal((ToolOutputKind.Json, "{\"n\":1}"), (json.Kind, json.ToModelText()));
        var mixed = new ToolResult { Success = true, Content = "see", Artifacts = [new() { ArtifactId = "a1" }] };
        Assert.Equal((ToolOutputKind.Mixed, "[ARTIFACT id=a1]\nsee"), (mixed.GetOrCreateOutput().Kind, mixed.GetOrCreateOutput().ToModelText()));
        var error = ToolResult.TimedOutResult("slow", 124).GetOrCreateOutput();
        Assert.Equal((ToolOutputKind.Error, "slow"), (error.Kind, error.Text));
    }

    [Fact]
    public async Task File_artifact_store_puts_pages_isolates_tenants_and_collects_garbage()
    {
        var store = new FileToolArtifactStore(Directory.CreateTempSubdirectory().FullName);
        var stored = await store.PutAsync(new ToolArtifact { ArtifactId = "log/1", Kind = ToolArtifactKind.Log }, new MemoryStream(Encoding.UTF8.GetBytes("hello world")), "t1");
        Assert.Equal((11L, "artifact://log/1"), (stored.Length, stored.Uri));
        Assert.Null(await store.GetAsync("log/1", "t2"));

        var first = await store.ReadPageAsync("log/1", 6, tenantId: "t1");
        Assert.Equal("hello ", Encoding.UTF8.GetString(first!.Content));
        var second = await store.ReadPageAsync("log/1", 6, first.NextContinuationToken, "t1");
        Assert.Equal(("world", (string?)null), (Encoding.UTF8.GetString(second!.Content), second.NextContinuationToken));
        Assert.Null(await store.ReadPageAsync("log/1", 6, first.NextContinuationToken, "t2"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => store.PutAsync(stored, new MemoryStream(), "t2"));

        await store.PutAsync(new ToolArtifact { ArtifactId = "old", CreatedAtUtc = DateTimeOffset.UtcNow.AddDays(-10) }, new MemoryStream(new byte[5]), "t1");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ReadPageAsync("old", 6, first.NextContinuationToken, "t1"));
        var gc = await store.CollectGarbageAsync(new ToolArtifactMaintenanceOptions(DateTimeOffset.UtcNow, TimeSpan.FromDays(1)));
        Assert.Equal((2, 1, 11L), (gc.Scanned, gc.Deleted, gc.RemainingBytes));
        Assert.Null(await store.GetAsync("old", "t1"));
    }

    [Fact]
    public async Task Scheduled_task_store_claims_once_transitions_to_terminal_and_recovers()
    {
        var store = new InMemoryScheduledTaskStore();
        var task = new ScheduledTaskRecord { Id = "job", Prompt = "report", ConversationId = "c1", Repeat = ScheduledTaskRepeat.Daily, TimeOfDay = "09:00", NextRunAtUnixMs = 1_000 };
        await store.UpsertAsync(task);
        Assert.Single(await store.ListDueAsync(2_000, 10));

        var claim = new ScheduledTaskClaim("job", "job@1000", 1_000, default, "c1");
        var first = await store.TryClaimAsync(claim);
        Assert.True(first.IsNew);
        Assert.False((await store.TryClaimAsync(claim)).IsNew);
        Assert.True(await store.TransitionAsync(new(first.Run.RunId, ScheduledTaskRunStatus.Succeeded, FinishedAtUnixMs: 1_500)));
        Assert.False(await store.TransitionAsync(new(first.Run.RunId, ScheduledTaskRunStatus.Failed)));
        Assert.Equal("job", Assert.Single(await store.ListLatestCompletedRunsAsync()).TaskId);

        var second = await store.TryClaimAsync(claim with { IdempotencyKey = "job@2000", TriggerUnixMs = 2_000 });
        Assert.Equal(1, await store.RecoverInterruptedAsync(3_000));
        Assert.Equal(ScheduledTaskRunStatus.Interrupted, (await store.ListRunsAsync("job", 1))[0].Status);
        Assert.Empty(await store.ListUnfinishedAsync());
    }

    [Fact]
    public void Scheduled_time_calculator_finds_the_next_run_and_rejects_bad_schedules()
    {
        var utc = TimeZoneInfo.Utc;
        var now = new DateTime(2025, 3, 7, 10, 0, 0); // a Friday
        bool Next(ScheduledTaskRecord t, out DateTime at, out string? error)
        {
            var ok = ScheduledTimeCalculator.TryComputeNextRun(t, now, utc, out var ms, out error);
            at = ScheduledTimeCalculator.ToLocalWallClock(ms, utc);
            return ok;
        }
        ScheduledTaskRecord Task(ScheduledTaskRepeat repeat) => new() { Id = "t", Prompt = "p", ConversationId = "c", Repeat = repeat };

        Assert.False(Next(Task(ScheduledTaskRepeat.Daily), out _, out var err));
        Assert.Equal("invalid_time_of_day", err);
        var daily = Task(ScheduledTaskRepeat.Daily); daily.TimeOfDay = "09:30";
        Assert.True(Next(daily, out var at, out _));
        Assert.Equal(new DateTime(2025, 3, 8, 9, 30, 0), at);
        var weekly = Task(ScheduledTaskRepeat.Weekly); weekly.TimeOfDay = "08:00"; weekly.DayOfWeek = 1;
        Assert.True(Next(weekly, out at, out _));
        Assert.Equal(new DateTime(2025, 3, 10, 8, 0, 0), at);
        var monthly = Task(ScheduledTaskRepeat.Monthly); monthly.TimeOfDay = "12:00"; monthly.DayOfMonth = 7;
        Assert.True(Next(monthly, out at, out _));
        Assert.Equal(new DateTime(2025, 3, 7, 12, 0, 0), at);
        var once = Task(ScheduledTaskRepeat.Once); once.OneShotAtLocal = "2025-03-07T09:00";
        Assert.False(Next(once, out _, out err));
        Assert.Equal("missed_window", err);
    }
}
