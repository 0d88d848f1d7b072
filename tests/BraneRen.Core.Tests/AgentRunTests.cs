/*
 * Tests drive ReActAgent with a scripted IChatClient that records each message list it is sent and
 * answers with a function of that history. FakeModel.Adder first asks to call add(2,3). Once a
 * function result appears, it replies with text quoting that result, and each reply reports 10
 * input and 5 output tokens. Wrapped in FunctionInvokingChatClient, the call runs locally, so one
 * run makes two model requests. The tests cover token totals and session round trips, the
 * tool-round gate and limits, the plan approval gate, and the event bridge's stream.
 */
using BraneRen.Core.Agent;
using BraneRen.Core.Entities;
using Microsoft.Extensions.AI;
using Xunit;
using ChatMessage = Microsoft.Extensions.AI.ChatMessage;

namespace BraneRen.Core.Tests;

/// <summary>A deterministic model: each request is answered by the given function of the history.</summary>
internal sealed class FakeModel(Func<List<ChatMessage>, ChatResponseUpdate> reply) : IChatClient
{
    /// <summary>
    /// Each entry is a copy of the history for one call, so tests count model rounds with
    /// Requests.Count and inspect what a given round was sent.
    /// </summary>
    public List<List<ChatMessage>> Requests { get; } = [];

    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        Requests.Add(messages.ToList());
        // The reply function receives the history just recorded, and its single update is folded
        // into a full response.
        return Task.FromResult(new[] { reply(Requests[^1]) }.ToChatResponse());
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Requests.Add(messages.ToList());
        // Yielding first makes the streaming path complete asynchronously before its single update
        // is produced.
        await Task.Yield();
        yield return reply(Requests[^1]);
    }

    public object? GetService(Type serviceType, object? serviceKey = null) => null;
    public void Dispose() { }

    /// <summary>Calls add(2,3) until a tool result is in the history, then reports it.</summary>
    public static FakeModel Adder() => new(history =>
    {
        // The newest function result anywhere in the history decides the round: none means the
        // tool has not run yet.
        var result = history.SelectMany(m => m.Contents).OfType<FunctionResultContent>().LastOrDefault();
        var update = result is null
            ? new ChatResponseUpdate(ChatRole.Assistant, [new FunctionCallContent("c1", "add", new Dictionary<string, object?> { ["a"] = 2, ["b"] = 3 })]) { FinishReason = ChatFinishReason.ToolCalls }
            : new ChatResponseUpdate(ChatRole.Assistant, $"sum is {result.Result}") { FinishReason = ChatFinishReason.Stop };
        // Every reply carries usage, so a two-request run totals 20 input and 10 output tokens.
        update.Contents.Add(new UsageContent(new UsageDetails { InputTokenCount = 10, OutputTokenCount = 5 }));
        return update;
    });
}

public class AgentRunTests
{
    /// <summary>
    /// The system prompt should reach the model as the first message, and the add function is what
    /// FunctionInvokingChatClient invokes for the call Adder emits.
    /// </summary>
    private static ReActAgentOptions AdderOptions() => new()
    {
        SystemPrompt = "Use tools.",
        Tools = [AIFunctionFactory.Create((int a, int b) => a + b, "add")]
    };

    [Fact]
    public async Task ReAct_run_calls_tools_counts_tokens_and_restores_its_session()
    {
        var model = FakeModel.Adder();
        var checkpoints = new List<ReActTurnContext>();
        // The checkpoint hook collects each finished turn; a run that calls add once should report
        // exactly one, with a tool result.
        var agent = new ReActAgent(new FunctionInvokingChatClient(model), AdderOptions())
        {
            TurnCheckpointAsync = (turn, _) => { checkpoints.Add(turn); return Task.CompletedTask; }
        };
        var session = await agent.CreateSessionAsync();

        var response = await agent.RunAsync("What is 2 + 3?", session);

        Assert.Equal("sum is 5", response.Text);
        Assert.Equal(ChatRole.System, model.Requests[0][0].Role);
        Assert.Equal("Use tools.", model.Requests[0][0].Text);
        var turn = Assert.Single(checkpoints);
        Assert.True(turn.HasToolResult);
        // 20 is two requests times 10 input tokens each.
        Assert.Equal(20, turn.RuntimeState.TotalInputTokens);
        // Serializing and restoring the session must keep both the runtime-state totals and the
        // session's own token count.
        var json = await agent.SerializeSessionAsync(session);
        var restored = (ReActSession)await agent.DeserializeSessionAsync(json);
        Assert.Equal(20, restored.RuntimeState.TotalInputTokens);
        Assert.Equal(10, restored.RuntimeState.TotalOutputTokens);
        Assert.Equal(20, restored.TotalInputTokens);
    }

    /// <summary>A model whose host ran the tool already: each round carries a call and its result, then text.</summary>
    private static FakeModel ToolRounds(int rounds) => new(history =>
        history.Count(m => m.Role == ChatRole.Tool) < rounds
            ? new ChatResponseUpdate(ChatRole.Tool, [new FunctionCallContent("c" + history.Count, "probe"), new FunctionResultContent("c" + history.Count, "ok")]) { FinishReason = ChatFinishReason.Stop }
            : new ChatResponseUpdate(ChatRole.Assistant, "done") { FinishReason = ChatFinishReason.Stop });

    [Fact]
    public async Task Tool_round_gate_and_round_limit_stop_or_continue_the_run()
    {
        var denied = ToolRounds(2);
        // The denying gate stops the run after the first request's tool round, so no text comes
        // back and the model is asked only once.
        var agent = new ReActAgent(denied, new ReActAgentOptions()) { ToolRoundApprovalGate = (_, _) => Task.FromResult(false), GetApprovedToolRoundLimit = () => 5 };
        Assert.Equal("", (await agent.RunAsync("go")).Text);
        Assert.Single(denied.Requests);

        var approved = ToolRounds(2);
        agent = new ReActAgent(approved, new ReActAgentOptions()) { ToolRoundApprovalGate = (_, _) => Task.FromResult(true), GetApprovedToolRoundLimit = () => 5 };
        Assert.Equal("done", (await agent.RunAsync("go")).Text);
        // Two approved tool rounds plus the final text reply make three requests.
        Assert.Equal(3, approved.Requests.Count);

        var limited = ToolRounds(5);
        agent = new ReActAgent(limited, new ReActAgentOptions()) { ToolRoundApprovalGate = (_, _) => Task.FromResult(true), GetApprovedToolRoundLimit = () => 1 };
        // With a limit of one round, the run ends after the first request with a message naming
        // the limit instead of asking the model again.
        Assert.Contains("1 轮上限", (await agent.RunAsync("go")).Text);
        Assert.Single(limited.Requests);

        // Without a limit provider the configured rounds per run apply.
        var unbound = ToolRounds(2);
        agent = new ReActAgent(unbound, new ReActAgentOptions()) { ToolRoundApprovalGate = (_, _) => Task.FromResult(true) };
        Assert.Equal("done", (await agent.RunAsync("go")).Text);

        // The absolute cap ends a run whose model keeps returning tool results without text.
        var endless = ToolRounds(10);
        // The model would keep returning tool rounds ten times, but the cap of 3 iterations bounds
        // the number of requests.
        await new ReActAgent(endless, new ReActAgentOptions { AbsoluteMaxIterations = 3 }).RunAsync("go");
        Assert.Equal(3, endless.Requests.Count);
    }

    [Fact]
    public async Task Plan_approval_gate_refuses_or_lets_the_run_execute()
    {
        // The same model serves the planner and the agent, so an empty Requests list shows that a
        // cancelled plan reached neither of them.
        var model = FakeModel.Adder();
        var agent = new ReActAgent(new FunctionInvokingChatClient(model), AdderOptions())
        {
            TaskPlanner = new TaskPlanner(model),
            PlanApprovalGate = (state, _) => { state.Phase = AgentRunPhase.Cancelled; return Task.FromResult(state); }
        };
        var session = (ReActSession)await agent.CreateSessionAsync();
        // Putting the session in AwaitingApproval is what makes the run consult PlanApprovalGate.
        session.RuntimeState = new AgentRunState { Phase = AgentRunPhase.AwaitingApproval };
        Assert.Empty((await agent.RunAsync("add", session)).Messages);
        Assert.Empty(model.Requests);
        Assert.Equal(AgentRunPhase.Cancelled, agent.LastRuntimeState.Phase);

        // A gate that sets Executing lets the same session run to the tool call and the final
        // answer.
        agent.PlanApprovalGate = (state, _) => { state.Phase = AgentRunPhase.Executing; return Task.FromResult(state); };
        session.RuntimeState = new AgentRunState { Phase = AgentRunPhase.AwaitingApproval };
        Assert.Equal("sum is 5", (await agent.RunAsync("add", session)).Text);
        Assert.Equal(AgentRunPhase.Executing, agent.LastRuntimeState.Phase);
    }

    [Fact]
    public async Task Event_bridge_streams_round_tool_and_usage_events()
    {
        // The bridge is both the chat client the agent calls and its event source, so events are
        // read only after the run and Complete.
        var bridge = new ReActEventBridgeChatClient(new FunctionInvokingChatClient(FakeModel.Adder()), "adder");
        var agent = new ReActAgent(bridge, AdderOptions(), eventBridge: bridge);
        await agent.RunAsync("What is 2 + 3?");
        bridge.Complete();
        var events = new List<AgentStreamEvent>();
        await foreach (var evt in agent.ExecuteStreamingAsync()) events.Add(evt);

        var types = events.Select(e => e.EventType).ToList();
        Assert.Equal(AgentStreamEventType.ModelRoundStarted, types[0]);
        Assert.Contains(AgentStreamEventType.TurnStarted, types);
        Assert.Equal("add", events.Single(e => e.EventType == AgentStreamEventType.AgentToolCall).ToolCallInfos![0].Function.Name);
        Assert.Contains(AgentStreamEventType.UsageReported, types);
        Assert.Equal("sum is 5", events.Single(e => e.EventType == AgentStreamEventType.AgentContent).Content);
        // Although Adder answers two requests, exactly one round commit is expected, and it must
        // come before the completion event.
        Assert.Equal(1, types.Count(t => t == AgentStreamEventType.ModelRoundCommitted));
        Assert.True(types.IndexOf(AgentStreamEventType.ModelRoundCommitted) < types.IndexOf(AgentStreamEventType.AgentComplete));
    }
}
