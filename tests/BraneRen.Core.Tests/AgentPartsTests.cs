/*
 * Unit tests for the agent building blocks in BraneRen.Core.Agent: task planning and plan review,
 * risk routing, the run state machine, context compression, task specs and completion receipts,
 * tool parameter policy, parallel tool execution, loop monitoring, result limiting and write-path
 * leases. Most tests build the part directly and feed it hand-made inputs. One test starts the
 * model service host from BraneRen.Stubs.ModelService on a loopback port and reaches it through
 * the OpenAI client, adapted to IChatClient. The Ok and Bad helpers build the ToolResultPair
 * values that the planner and the completion checks review.
 */
using System.ClientModel;
using System.Text.Json;
using BraneRen.Core.Agent;
using BraneRen.Core.Entities;
using BraneRen.Core.Interfaces;
using BraneRen.Stubs.ModelService;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using OpenAI;
using Xunit;
using ChatMessage = Microsoft.Extensions.AI.ChatMessage;

namespace BraneRen.Core.Tests;

public class AgentPartsTests
{
    /// <summary>
    /// Builds a successful tool result. ResultText defaults to "ok", so only tests that check a
    /// contains: criterion pass their own text.
    /// </summary>
    private static ToolResultPair Ok(string tool, string text = "ok") => new() { ToolName = tool, IsSuccess = true, ResultText = text };
    /// <summary>
    /// Builds a failed tool result with a fixed error message and no result text.
    /// </summary>
    private static ToolResultPair Bad(string tool) => new() { ToolName = tool, IsSuccess = false, ErrorMessage = "Error: x" };

    [Fact]
    public async Task Task_planner_plans_reviews_steps_and_round_trips_its_state()
    {
        // The reply is fenced JSON with a trailing comma after the last step, so plan creation
        // succeeds only if the fence is stripped and that comma is accepted. Step s2 depends on
        // s1, and each step carries a criterion of the form tool:name or contains:text.
        var model = new FakeModel(_ => new ChatResponseUpdate(ChatRole.Assistant, """
            ```json
            {"steps":[{"id":"s1","description":"read","dependsOn":[],"completionCriteria":"tool:read"},
                      {"id":"s2","description":"write","dependsOn":["s1"],"completionCriteria":"contains:done"},]}
            ```
            """));
        var planner = new TaskPlanner(model);
        // The first input, one word with no tools, gets no plan. The second, a longer goal with
        // the tool names read and write, does.
        Assert.False(await planner.CreatePlanAsync("short", []));
        Assert.True(await planner.CreatePlanAsync("read the file and then write a report", ["read", "write"]));
        // The current step starts at the first step of the parsed plan.
        Assert.Equal("s1", planner.GetCurrentStep()!.Id);

        // The criterion of s1 is tool:read, so a successful read moves the plan on (Next).
        Assert.Equal(PlanAction.Next, planner.ReviewAfterToolCalls("s1", [Ok("read")], "").Action);
        // For s2, a success whose text lacks "done" leaves the step running (Continue).
        Assert.Equal(PlanAction.Continue, planner.ReviewAfterToolCalls("s2", [Ok("write", "pending")], "").Action);
        // The exported state keeps the Planning phase. After a serialize and deserialize round
        // trip into a new planner, the current step must still be s2.
        var state = planner.ExportRuntimeState("run", "sess");
        Assert.Equal(AgentRunPhase.Planning, state.Phase);

        var restored = new TaskPlanner(model);
        restored.RestoreRuntimeState(AgentRunState.Deserialize(state.Serialize()));
        Assert.Equal("s2", restored.GetCurrentStep()!.Id);
        // A result containing "done" completes s2. The first failure on the step asks for a retry,
        // and the second failure on the same step escalates to Revise.
        Assert.Equal(PlanAction.Complete, restored.ReviewAfterToolCalls("s2", [Ok("write", "all done")], "").Action);
        Assert.Equal(PlanAction.Retry, restored.ReviewAfterToolCalls("s2", [Bad("write")], "").Action);
        Assert.Equal(PlanAction.Revise, restored.ReviewAfterToolCalls("s2", [Bad("write")], "").Action);
    }

    [Fact]
    public async Task Task_planner_plans_and_revises_through_the_model_stand_in()
    {
        // Port 0 lets the host bind a free loopback port. The actual address is read back from the
        // server's addresses feature.
        await using var stand = ModelServiceHost.Create(["--urls", "http://127.0.0.1:0"]);
        await stand.StartAsync();
        var address = stand.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        // The OpenAI client is pointed at the host's /v1 path and adapted to IChatClient, so
        // TaskPlanner uses it like any other model.
        var model = new OpenAIClient(new ApiKeyCredential("key"), new OpenAIClientOptions { Endpoint = new Uri(address + "/v1") }).GetChatClient("stand-in").AsIChatClient();
        var planner = new TaskPlanner(model);

        // The numbered goal is split into three steps. Each description is the text after its
        // number, and the ids are step_1 to step_3, as the later checks show.
        Assert.True(await planner.CreatePlanAsync("1. 用 read_file 读取 notes.md 2. 用 write_file 写摘要 3. 检查摘要", ["read_file", "write_file"]));
        Assert.Equal(["用 read_file 读取 notes.md", "用 write_file 写摘要", "检查摘要"], planner.CurrentPlan!.Steps.Select(step => step.Description));
        Assert.Equal(PlanAction.Next, planner.ReviewAfterToolCalls("step_1", [Ok("read_file")], "").Action);
        // A success from a tool other than write_file does not satisfy step_2, so the step
        // continues. Here a single write_file failure already yields Revise with a reason.
        Assert.Equal(PlanAction.Continue, planner.ReviewAfterToolCalls("step_2", [Ok("other")], "").Action);
        var review = planner.ReviewAfterToolCalls("step_2", [Bad("write_file")], "");
        Assert.Equal(PlanAction.Revise, review.Action);

        // Revising step_2 inserts step_2_retry right after it. It also makes step_3 depend on the
        // new step and moves the current step to it.
        Assert.True(await planner.RevisePlanAsync("step_2", review.Reason!));
        Assert.Equal(["step_1", "step_2", "step_2_retry", "step_3"], planner.CurrentPlan.Steps.Select(step => step.Id));
        Assert.Equal(["step_2_retry"], planner.CurrentPlan.Steps[3].DependsOn!);
        Assert.Equal("step_2_retry", planner.GetCurrentStep()!.Id);
    }

    /// <summary>
    /// Classify takes only the input text. Plain chat runs without a plan, an edit gets a full
    /// plan, a production deployment needs plan approval, and analysis gets a light plan.
    /// </summary>
    [Theory]
    [InlineData("hello", TaskExecutionRoute.ExecutorOnly)]
    [InlineData("please edit the file", TaskExecutionRoute.FullPlan)]
    [InlineData("deploy to production", TaskExecutionRoute.PlanForApproval)]
    [InlineData("analyze this", TaskExecutionRoute.LightPlan)]
    public void Risk_router_routes_by_side_effects_and_risk(string input, TaskExecutionRoute route)
        => Assert.Equal(route, TaskRiskRouter.Classify(input).Route);

    [Fact]
    public void Run_state_machine_follows_host_and_plan_paths_and_bumps_the_epoch()
    {
        // A fresh machine refuses PermissionGranted until Send has moved it. After Send and
        // PermissionGranted, AuthorityEpoch reads 2.
        var host = new AgentRunStateMachine();
        Assert.False(host.TryTransition(AgentRunAction.PermissionGranted));
        Assert.True(host.TryTransition(AgentRunAction.Send, "sent"));
        Assert.True(host.TryTransition(AgentRunAction.PermissionGranted));
        Assert.Equal(AgentRunPhase.AwaitingPermission, host.State.Phase);
        Assert.Equal(2, host.State.AuthorityEpoch);
        // Finish reaches Completed. From there TryTransition returns false for Fail, and
        // Transition throws for Cancel.
        Assert.Equal(AgentRunPhase.Completed, host.Transition(AgentRunAction.Finish).Phase);
        Assert.False(host.TryTransition(AgentRunAction.Fail));
        Assert.Throws<InvalidOperationException>(() => host.Transition(AgentRunAction.Cancel));

        // The plan path runs EnterPlanning, SubmitPlan and Approve in that order before failing.
        // The reason given with Fail survives a serialize round trip as LastTransitionReason.
        var plan = new AgentRunStateMachine();
        foreach (var action in new[] { AgentRunAction.EnterPlanning, AgentRunAction.SubmitPlan, AgentRunAction.Approve })
            plan.Transition(action);
        Assert.Equal(AgentRunPhase.Failed, plan.Transition(AgentRunAction.Fail, "boom").Phase);
        Assert.Equal("boom", AgentRunState.Deserialize(plan.State.Serialize()).LastTransitionReason);
    }

    [Fact]
    public async Task Context_manager_folds_old_turns_into_a_summary()
    {
        // The limit is six messages, and one recent round is kept. The list below holds nine
        // messages (the system message plus four question-answer pairs), so it must be compressed.
        var manager = new ContextManager { MaxContextMessages = 6, PreservedRecentRounds = 1 };
        var events = new List<AgentStreamEvent>();
        // Lifecycle events are collected to check that compression is bracketed by a started event
        // and a completed event.
        manager.OnLifecycleEvent = events.Add;
        var messages = new List<ChatMessage> { new(ChatRole.System, "rules") };
        for (var i = 0; i < 4; i++)
        {
            messages.Add(new(ChatRole.User, "q" + i));
            messages.Add(new(ChatRole.Assistant, "a" + i));
        }
        Assert.True(manager.ShouldCompress(messages));

        var compressed = await manager.CompressAsync(messages);

        // Worked result: the system message stays first. The three older rounds fold into one
        // summary built from the answers a0, a1 and a2 joined by " | ". The last round, q3 and a3,
        // is kept whole, which gives four messages that no longer need compressing.
        Assert.Equal(["rules", "[历史摘要]: a0 | a1 | a2 | ", "q3", "a3"], compressed.Select(m => m.Text));
        Assert.Equal([AgentStreamEventType.CompactionStarted, AgentStreamEventType.CompactionCompleted], events.Select(e => e.EventType));
        Assert.False(manager.ShouldCompress(compressed));

        var model = new FakeModel(_ => new ChatResponseUpdate(ChatRole.Assistant, "ok") { FinishReason = ChatFinishReason.Stop });
        // The agent runs on the original nine messages with this manager set. The first request
        // the model receives holds four messages, with the summary second.
        await new ReActAgent(model, new ReActAgentOptions()) { ContextManager = manager }.RunAsync(messages);
        Assert.Equal(4, model.Requests[0].Count);
        Assert.StartsWith("[历史摘要]", model.Requests[0][1].Text);
    }

    [Fact]
    public void Task_spec_validates_and_completion_receipt_checks_criteria()
    {
        // out.txt already contains "ready", so the file_contains criterion holds from the start.
        // Only tool:write depends on the tool results passed in.
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "out.txt"), "report ready");
        var spec = new TaskSpec
        {
            TaskId = "t1", SessionId = "s1", Objective = "write report", WorkingDirectory = dir,
            Criteria = [new() { Id = "file", Statement = "file_contains:out.txt|ready" }, new() { Id = "tool", Statement = "tool:write" }]
        };
        // A write path that climbs above the working directory fails validation.
        Assert.Throws<InvalidOperationException>(() => new TaskSpec { TaskId = "t", SessionId = "s", Objective = "o", WorkingDirectory = dir,
            Capabilities = new() { WritePaths = ["../outside"] } }.Validate());
        var grant = new CapabilityGrant { WritePaths = ["reports/2026"] };
        // A grant covers paths under its entry but not a parent of it: reports/2026/a.txt is
        // allowed, and reports is not.
        Assert.True(grant.AllowsWritePath(dir, "reports/2026/a.txt"));
        Assert.False(grant.AllowsWritePath(dir, "reports"));

        var bundle = new EvidenceBundle { TaskId = "t1", TaskSpecDigest = spec.Digest };
        // With no tool results, tool:write is the only unsatisfied criterion, so the receipt is
        // Blocked. Adding a successful write makes the receipt accepted.
        var blocked = DefaultCompletionAssertions.CreateReceipt(spec, "a1", true, "", [], bundle);
        Assert.Equal(CompletionStatus.Blocked, blocked.Status);
        Assert.Equal(["tool"], blocked.UnsatisfiedCriteria);

        var done = DefaultCompletionAssertions.CreateReceipt(spec, "a2", true, "", [Ok("write")], bundle);
        Assert.True(done.Accepted);
        // Once the bundle is sealed with a receipt, it refuses new evidence records.
        bundle.Seal(done);
        Assert.Throws<InvalidOperationException>(() => bundle.Add(new EvidenceRecord()));
        // With false in place of true and an empty bundle, the receipt is not accepted even though
        // the tool criterion is met.
        Assert.False(DefaultCompletionAssertions.CreateReceipt(spec, "a3", false, "", [Ok("write")], new EvidenceBundle()).Accepted);
    }

    [Fact]
    public void Tool_parameter_policy_prefers_deny_then_ask_then_allow()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Rules and defaults are keyed by tool name. A matching rule decides before a tool's
        // default, and the later checks show * patterns in tool names and case-insensitive name
        // matching.
        var policy = new ToolParameterPolicy();
        policy.SetDefault("shell", ToolPolicyDecision.Ask);
        policy.AddRule(new() { ToolName = "write", ParameterName = "path", MatchKind = ToolParameterMatchKind.PathOutside, Pattern = dir, Decision = ToolPolicyDecision.Deny, Reason = "outside" });
        policy.AddRule(new() { ToolName = "fetch", ParameterName = "url", MatchKind = ToolParameterMatchKind.NetworkHost, Pattern = "*.example.com", Decision = ToolPolicyDecision.Allow });

        // /etc/passwd lies outside dir, so the PathOutside rule denies it. A path inside dir
        // matches no rule, and write has no default, so the call is allowed.
        Assert.Equal(ToolPolicyDecision.Deny, policy.Evaluate("write", new Dictionary<string, object?> { ["path"] = "/etc/passwd" }).Decision);
        Assert.Equal(ToolPolicyDecision.Allow, policy.Evaluate("write", new Dictionary<string, object?> { ["path"] = Path.Combine(dir, "a.txt") }).Decision);
        // The host api.example.com matches the *.example.com pattern.
        Assert.Equal(ToolPolicyDecision.Allow, policy.Evaluate("fetch", new Dictionary<string, object?> { ["url"] = "https://api.example.com/x" }).Decision);
        Assert.Equal(ToolPolicyDecision.Ask, policy.Evaluate("shell", new Dictionary<string, object?>()).Decision);
        policy.SetDefault("mcp_*", ToolPolicyDecision.Deny);
        policy.AddRule(new() { ToolName = "mcp_*", ParameterName = "path", MatchKind = ToolParameterMatchKind.PathWithin, Pattern = dir, Decision = ToolPolicyDecision.Allow });
        // mcp_read has no path argument, so the PathWithin rule cannot match and the mcp_* default
        // of Deny applies. MCP_read with a path inside dir matches the rule despite the different
        // case.
        Assert.Equal(ToolPolicyDecision.Deny, policy.Evaluate("mcp_read", new Dictionary<string, object?>()).Decision);
        Assert.Equal(ToolPolicyDecision.Allow, policy.Evaluate("MCP_read", new Dictionary<string, object?> { ["path"] = Path.Combine(dir, "a.txt") }).Decision);
        // A Regex rule with no Pattern set is rejected when it is added.
        Assert.Throws<ArgumentException>(() => policy.AddRule(new() { ToolName = "x", ParameterName = "p", MatchKind = ToolParameterMatchKind.Regex }));
    }

    /// <summary>
    /// Test tool handler that counts its calls and passes the new count to run, so a body can fail
    /// on its first attempt only.
    /// </summary>
    private sealed class Handler(string name, Func<int, Task<string>> run) : IToolHandler
    {
        public int Calls;
        public string Name => name;
        public Task<string> ExecuteAsync(JsonElement arguments, AgentContext context, CancellationToken ct = default) => run(++Calls);
    }

    [Fact]
    public async Task Parallel_tools_keep_call_order_retry_transient_failures_and_report_errors()
    {
        // flaky throws TimeoutException on attempt 1 and succeeds on attempt 2. broken throws on
        // every call, and the name missing has no handler at all.
        var flaky = new Handler("flaky", attempt => attempt == 1 ? throw new TimeoutException() : Task.FromResult("flaky ok"));
        var slow = new Handler("slow", async _ => { await Task.Delay(50); return "slow ok"; });
        var broken = new Handler("broken", _ => throw new InvalidOperationException("bad"));
        var handlers = new Dictionary<string, IToolHandler> { ["flaky"] = flaky, ["slow"] = slow, ["broken"] = broken };
        ToolCallInfo Call(string id, string name) => new() { Id = id, Function = new() { Name = name, Arguments = "{}" } };

        // Two tools run at a time, and a 1 ms initial backoff keeps the retry quick. Results must
        // come back in call order even though slow waits 50 ms.
        var results = await ParallelExecutionHelper.ExecuteToolsInParallelAsync(
            [Call("1", "slow"), Call("2", "flaky"), Call("3", "broken"), Call("4", "missing")], handlers, new AgentContext(), 2,
            RetryPolicy.Default with { InitialBackoffMs = 1 }, null, CancellationToken.None);

        Assert.Equal(["1", "2", "3", "4"], results.Select(r => r.ToolCallId));
        Assert.Equal("slow ok", results[0].Result);
        Assert.Equal("flaky ok", results[1].Result);
        // The timeout is retried once. The InvalidOperationException is not retried and becomes an
        // error text that carries its message.
        Assert.Equal(2, flaky.Calls);
        Assert.Equal(1, broken.Calls);
        Assert.Equal("Tool execution error: bad", results[2].Result);
        // An unknown tool name yields a result starting with "Error:".
        Assert.StartsWith("Error:", results[3].Result);
    }

    [Fact]
    public void Tool_loop_monitor_flags_repeated_calls_and_error_streaks()
    {
        var monitor = new ToolCallMonitor();
        // Hashing the argument JSON lets the monitor tell a repeated call from one with different
        // arguments.
        var hash = ToolCallMonitor.ComputeArgHash("{\"q\":1}");
        Assert.False(monitor.IsInLoop("search", hash));
        Assert.False(monitor.IsInLoop("search", ToolCallMonitor.ComputeArgHash("{\"q\":2}")));
        Assert.False(monitor.IsInLoop("search", hash));
        // The same name and hash count as a loop on their third occurrence. The call with
        // different arguments in between does not reset that count.
        Assert.True(monitor.IsInLoop("search", hash));
        // The third consecutive true for read returns true. The next call, with false, returns
        // false.
        Assert.False(monitor.RecordToolResult("read", true));
        Assert.False(monitor.RecordToolResult("read", true));
        Assert.True(monitor.RecordToolResult("read", true));
        Assert.False(monitor.RecordToolResult("read", false));
        // Reset clears the counts, so the call that had looped is accepted again.
        monitor.Reset();
        Assert.False(monitor.IsInLoop("search", hash));
    }

    [Fact]
    public void Result_limiter_bounds_text_and_receipts_record_the_outcome()
    {
        // Worked case: 1000 characters limited to 200 give exactly 200. The output keeps a head of
        // a's and a tail of b's and names the original length in a marker.
        var text = new string('a', 500) + new string('b', 500);
        var limited = ToolResultLimiter.LimitForModel(text, 200);
        Assert.Equal(200, limited.Length);
        Assert.StartsWith("aaa", limited);
        Assert.EndsWith("bbb", limited);
        Assert.Contains("original_chars=1000", limited);

        // The ToolResult overload flags the truncation and records the original length of 1000.
        var result = ToolResultLimiter.LimitResultForModel(ToolResult.Ok(content: text), 200);
        Assert.True(result.ResultTruncated);
        Assert.Equal(1000, result.OriginalResultLength);

        // The receipt's status is derived from the result, and its trace data gives status and
        // output kind as strings. An ApprovalRequired error maps to AwaitingApproval rather than
        // to a failure.
        var receipt = new ToolExecutionReceipt { CallId = "c1", ToolName = "read", Status = ToolExecutionReceipt.GetOutcome(result) };
        receipt.CaptureOutput(result);
        var trace = receipt.ToTraceData();
        Assert.Equal("Succeeded", trace["status"]);
        Assert.Equal("Text", trace["output_kind"]);
        Assert.Equal(ToolExecutionStatus.AwaitingApproval, ToolExecutionReceipt.GetOutcome(ToolResult.Error("wait", ToolErrorKind.ApprovalRequired)));
    }

    [Fact]
    public void Write_path_leases_exclude_overlapping_paths_until_released()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var leases = new WritePathLeaseManager();
        // Lease a on src blocks b on src/x.cs because the paths overlap, and the refusal reason
        // names the holder 'a'. docs does not overlap, so b gets it. ../escape leaves the root and
        // is refused.
        Assert.True(leases.TryAcquire("a", root, ["src"], false, out var first, out _));
        Assert.False(leases.TryAcquire("b", root, ["src/x.cs"], false, out _, out var reason));
        Assert.Contains("'a'", reason);
        Assert.True(leases.TryAcquire("b", root, ["docs"], false, out var second, out _));
        Assert.False(leases.TryAcquire("c", root, ["../escape"], false, out _, out _));
        // Disposing releases lease a, after which src/x.cs can be acquired. The two active leases
        // are b's docs lease and its src/x.cs lease.
        first.Dispose();
        Assert.True(first.IsReleased);
        Assert.True(leases.TryAcquire("b", root, ["src/x.cs"], false, out _, out _));
        Assert.Equal(2, leases.ActiveLeaseCount);
        second.Dispose();
    }
}
