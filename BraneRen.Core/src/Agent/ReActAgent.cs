/*
 * Runs a ReAct loop on top of an IChatClient. Each pass builds the request (system prompt, a host
 * plan reminder, and a closing-round notice near the tool-round limit), lets the optional
 * ContextManager shrink it, and streams the model reply, forwarding text to the caller. While the
 * reply streams, the loop gathers tool results as evidence, checks for tool loops and sums usage
 * into both the ReActSession and its RuntimeState. Host hooks run after each turn, and
 * ShouldOverrideFinish decides whether another pass runs. Plan approval is awaited before the
 * first pass, and tool-round approval after each continuing tool round. The serialized
 * RuntimeState is written to the session state bag under "runtimeStateJson" on every exit path.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using BraneRen.Core.Entities;
using ChatMessage = Microsoft.Extensions.AI.ChatMessage;
using static BraneRen.Core.Agent.ToolOutcome;

namespace BraneRen.Core.Agent;

/// <summary>ReAct agent extending AIAgent with Think→Act→Observe loop.</summary>
public class ReActAgent : AIAgent
{
    /// <summary>
    /// Key set in a message's AdditionalProperties to mark plan reminders injected by
    /// WithPlanSummary, so later passes can tell them apart from real user turns.
    /// </summary>
    private const string HostTurnReminder = "braneren.host_turn_reminder";

    public ReActEventBridgeChatClient? EventBridge { get; set; }

    public TaskPlanner? TaskPlanner { get; set; }

    public ContextManager? ContextManager { get; set; }

    private readonly IChatClient _chatClient;
    private readonly ReActAgentOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Set only by BindConversationProjection. When present, each request goes through
    /// ContextManager.PrepareCommittedProjectionAsync with this store, context and committed count
    /// instead of CompressAsync.
    /// </summary>
    private (IConversationCompactionStore Store, string Context, int Index)? _conversationProjection;

    /// <summary>
    /// Zero committed messages is accepted; a null store, a blank identity or a negative count
    /// throws before any state changes.
    /// </summary>
    public void BindConversationProjection(IConversationCompactionStore store, string contextIdentity, int committedMessageCount)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(contextIdentity);
        ArgumentOutOfRangeException.ThrowIfNegative(committedMessageCount);
        _conversationProjection = (store, contextIdentity, committedMessageCount);
    }

    /// <summary>
    /// When null, CheckToolLoopAndInterrupt returns an empty string at once, so no loop warnings
    /// are injected.
    /// </summary>
    public ToolCallMonitor? ToolCallMonitor { get; set; }

    /// <summary>Identity of the task performed by this agent instance.</summary>
    public TaskSpec? TaskSpec { get; set; }

    /// <summary>Evidence bundle for the current execution attempt.</summary>
    public EvidenceBundle? EvidenceBundle { get; set; }

    public PlanReviewResult? LastPlanReview { get; private set; }

    public AgentRunState? InitialRuntimeState { get; set; }

    /// <summary>Last observed run lifecycle state.</summary>
    public AgentRunState LastRuntimeState { get; private set; } = new AgentRunState();

    /// <summary>
    /// Runtime decision boundary. Hosts that require human review before execution
    /// bind this before RunAsync.
    /// </summary>
    public Func<AgentRunState, CancellationToken, Task<AgentRunState>>? PlanApprovalGate { get; set; }

    /// <summary>
    /// Invoked with a clone of the new state after a revised plan is submitted in
    /// WaitForPlanApprovalAsync.
    /// </summary>
    public Action<AgentRunState>? RuntimeStateChanged { get; set; }

    /// <summary>Optional host observer, not a gate.</summary>
    public Func<ReActTurnContext, CancellationToken, Task>? TurnCompletedAsync { get; set; }

    /// <summary>
    /// Awaited before TurnCompletedAsync on every model round, with the same turn context. Both run
    /// before the finish decision and before the tool-round gate.
    /// </summary>
    public Func<ReActTurnContext, CancellationToken, Task>? TurnCheckpointAsync { get; set; }

    /// <summary>Optional host gate checked at each tool-round boundary.
    /// Null preserves autonomous continuation; false stops the run.</summary>
    public Func<ReActTurnContext, CancellationToken, Task<bool>>? ToolRoundApprovalGate { get; set; }

    /// <summary>
    /// Read through GetBoundedApprovedToolRoundLimit on every loop pass and every request build, so
    /// a host can raise or lower the limit mid-run.
    /// </summary>
    public Func<int>? GetApprovedToolRoundLimit { get; set; }

    public Func<string>? HostVerifiedReply { get; set; }

    /// <summary>
    /// Both the chat client and the options are required. A missing logger becomes NullLogger, so
    /// later logging calls need no null checks.
    /// </summary>
    public ReActAgent(IChatClient chatClient, ReActAgentOptions options, ILogger? logger = null, ReActEventBridgeChatClient? eventBridge = null)
    {
        ArgumentNullException.ThrowIfNull(chatClient);
        ArgumentNullException.ThrowIfNull(options);

        _chatClient = chatClient;
        _options = options;
        _logger = logger ?? NullLogger.Instance;
        EventBridge = eventBridge;
    }

    public override string Name => _options.AgentName;
    public override string Description => _options.Description ?? $"ReAct agent: {_options.AgentName}";

    /// <summary>
    /// Provides access to agent services by type and dispatch key.
    /// Configured AIContextProviders are returned when they match the requested type.
    /// </summary>
    public override object? GetService(Type serviceType, object? serviceKey = null)
    {
        // Providers are searched only for unkeyed requests. The first configured provider
        // assignable to the requested type wins; otherwise the base agent resolves the service.
        if (serviceKey is null && _options.AIContextProviders is { } providers)
        {
            foreach (var provider in providers)
            {
                if (serviceType.IsInstanceOfType(provider))
                    return provider;
            }
        }

        return base.GetService(serviceType, serviceKey);
    }

    /// <summary>Allows external callers (ResilientAgent) to reset planning state.</summary>
    public void ResetPlanning()
    {
        // Has no effect when no TaskPlanner is bound.
        TaskPlanner?.Reset();
    }

    protected override ValueTask<AgentSession> CreateSessionCoreAsync(CancellationToken cancellationToken = default)
    {
        return new ValueTask<AgentSession>(new ReActSession());
    }

    protected override ValueTask<JsonElement> SerializeSessionCoreAsync(
        AgentSession session, JsonSerializerOptions? jsonSerializerOptions = null, CancellationToken cancellationToken = default)
    {
        // Only the session's state bag is written out, so anything held outside the bag is not
        // part of the serialized form.
        return new ValueTask<JsonElement>(session.StateBag.Serialize());
    }

    protected override ValueTask<AgentSession> DeserializeSessionCoreAsync(
        JsonElement serializedState, JsonSerializerOptions? jsonSerializerOptions = null, CancellationToken cancellationToken = default)
    {
        var bag = AgentSessionStateBag.Deserialize(serializedState);
        var restored = new ReActSession();
        // Only these nine keys survive a round trip, each read back as a string. Any other key in
        // the serialized bag is dropped.
        string[] keys = ["iterationCount", "absoluteIterationCount", "totalInputTokens", "totalOutputTokens", "nodeTree", "sessionId", "planCreated", "toolRoundCount", "runtimeStateJson"];
        foreach (var key in keys)
        {
            if (bag.TryGetValue<string>(key, out var value, jsonSerializerOptions))
                restored.StateBag.SetValue(key, value, jsonSerializerOptions);
        }
        return new ValueTask<AgentSession>(restored);
    }

    protected override async Task<AgentResponse> RunCoreAsync(
        IEnumerable<ChatMessage> messages,
        AgentSession? session = null,
        AgentRunOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var updates = new List<AgentResponseUpdate>();
        await foreach (var update in RunCoreStreamingAsync(messages, session, options, cancellationToken))
            updates.Add(update);
        // Drains the streaming run and folds every update into one response, so both entry points
        // share a single loop.
        return updates.ToAgentResponse();
    }

    private static ChatFinishReason? LastFinishReason(List<ChatResponseUpdate> updates)
    {
        // Takes the finish reason from the latest update that carries one, and returns null when
        // no update does.
        return updates.LastOrDefault(update => update.FinishReason.HasValue)?.FinishReason;
    }

    protected override async IAsyncEnumerable<AgentResponseUpdate> RunCoreStreamingAsync(
        IEnumerable<ChatMessage> messages,
        AgentSession? session = null,
        AgentRunOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A session that is not a ReActSession makes this cast throw InvalidCastException.
        var reActSession = (ReActSession)(session ?? await CreateSessionCoreAsync(cancellationToken));
        // Fills zero session token totals from the runtime state before any new usage is added.
        RestoreUsageCounters(reActSession);
        // Set once the finish decision ends the loop. BuildRequestMessages then returns the
        // history unchanged.
        bool reportingVerifiedResult = false;

        var allMessages = messages.ToList();
        // The configured system prompt leads the conversation sent to the model.
        if (!string.IsNullOrWhiteSpace(_options.SystemPrompt))
            allMessages.Insert(0, new ChatMessage(ChatRole.System, _options.SystemPrompt));
        int toolRoundsThisRun = 0;
        // MaxToolRoundsPerRun is clamped to 1..200 before comparison, so 0 acts as 1 and 500 acts as
        // 200.
        int defaultToolRoundLimit = Math.Clamp(_options.MaxToolRoundsPerRun, 1, 200);
        string? lastAssistantText = null;
        // A tool-round cap applies only in unattended scope or when a host gate is bound.
        // Otherwise the limit is 0 and is never checked.
        bool enforceToolRoundLimit = UnattendedExecutionScope.IsUnattended || ToolRoundApprovalGate != null;

        // Adds the closing notice only when the approved limit is above the default and 1 to 6
        // rounds remain. With a default of 20, an approved limit of 30 and 26 rounds done, 4
        // remain and the notice is added. With an approved limit of 20, it never is.
        List<ChatMessage> BuildRequestMessages()
        {
            if (reportingVerifiedResult)
                return allMessages;
            var toolRoundLimit = enforceToolRoundLimit ? GetBoundedApprovedToolRoundLimit() : 0;
            int remainingToolRounds = toolRoundLimit - toolRoundsThisRun;
            return WithPlanSummary(toolRoundLimit > defaultToolRoundLimit && remainingToolRounds > 0 && remainingToolRounds <= 6
                ? BuildClosingRoundMessages(allMessages, remainingToolRounds)
                : allMessages);
        }

        // ── Plan approval (if the plan is awaiting a host decision) ──
        if (TaskPlanner != null
            && reActSession.RuntimeState.Phase == AgentRunPhase.AwaitingApproval
            && !await WaitForPlanApprovalAsync(reActSession, cancellationToken))
        {
            // The state is persisted before leaving, so a refused or unanswered plan approval
            // still shows up to readers of the state bag.
            reActSession.StateBag.SetValue("runtimeStateJson", System.Text.Json.JsonSerializer.Serialize(
                reActSession.RuntimeState, RuntimeStateJsonContext.Default.AgentRunState));
            LastRuntimeState = reActSession.RuntimeState;
            yield break;
        }

        // Each pass is one model request. Exits happen through the limit check, the finish
        // decision or a refused tool-round gate.
        while (!reportingVerifiedResult)
        {
            var toolRoundLimit = enforceToolRoundLimit ? GetBoundedApprovedToolRoundLimit() : 0;
            // A limit of 0 ends the run before any model request. This happens when the limit
            // provider approves no rounds.
            if (enforceToolRoundLimit && toolRoundsThisRun >= toolRoundLimit)
            {
                // Ends the run with a fixed message that names the reached limit. State is saved
                // first, because the caller may stop enumerating after this update.
                lastAssistantText = $"工具调用已达到本次批准的 {toolRoundLimit} 轮上限。请确认是否继续，或恢复后分批处理剩余操作。";
                reActSession.StateBag.SetValue("runtimeStateJson", System.Text.Json.JsonSerializer.Serialize(
                    reActSession.RuntimeState, RuntimeStateJsonContext.Default.AgentRunState));
                LastRuntimeState = reActSession.RuntimeState;
                yield return new AgentResponseUpdate(ChatRole.Assistant, lastAssistantText);
                yield break;
            }

            // Request messages are rebuilt from the full history on every pass, so reminders and
            // notices never accumulate in allMessages.
            var reqMessages = BuildRequestMessages();
            // The context manager folds older turns out of each request, through the bound
            // committed projection when there is one.
            if (ContextManager != null)
                reqMessages = _conversationProjection is { } projection
                    ? await ContextManager.PrepareCommittedProjectionAsync(reqMessages, projection.Index, projection.Store, projection.Context, cancellationToken).ConfigureAwait(false)
                    : await ContextManager.CompressAsync(reqMessages, cancellationToken).ConfigureAwait(false);
            // Counters advance before the options are built, so BuildChatOptions sees this
            // request's count. With AbsoluteMaxIterations 10, the tenth request already gets the
            // capped options.
            reActSession.IterationCount = SaturatingIncrement(reActSession.IterationCount);
            reActSession.AbsoluteIterationCount = SaturatingIncrement(reActSession.AbsoluteIterationCount);
            var requestOptions = BuildChatOptions(reActSession);

            var stream = _chatClient.GetStreamingResponseAsync(reqMessages, requestOptions, cancellationToken);
            var updates = new List<ChatResponseUpdate>();
            var currentRoundToolResults = new List<ToolResultPair>();
            // Maps each call id to its tool name and its raw argument text. The hash is computed
            // later in CheckToolLoopAndInterrupt.
            var callInfoByCallId = new Dictionary<string, (string Name, string ArgsHash)>();

            string? loopWarning = null;
            bool firstChunk = true;
            await foreach (var update in stream.ConfigureAwait(false))
            {
                updates.Add(update);

                // The step start is published once per round, on the first chunk. A stream that
                // yields nothing publishes none.
                if (firstChunk)
                {
                    firstChunk = false;
                    if (EventBridge != null)
                        await EventBridge.PublishStepStartAsync(reActSession.IterationCount).ConfigureAwait(false);
                }

                // Results are collected before the loop check, so a call and its result arriving
                // in the same update are both present in callInfoByCallId.
                CollectToolResults(update, currentRoundToolResults, callInfoByCallId);
                var warning = CheckToolLoopAndInterrupt(update, callInfoByCallId);
                // When several updates warn, only the latest warning of the round is kept.
                if (!string.IsNullOrWhiteSpace(warning))
                    loopWarning = warning;

                // Only updates with visible text reach the caller. Tool calls and results stay
                // internal and enter the history below.
                if (!string.IsNullOrWhiteSpace(update.Text))
                    yield return new AgentResponseUpdate(update);
            }

            var (inputTokens, outputTokens) = ExtractUsage(updates);
            // Session totals are int, so the saturated long sum is clamped to int.MaxValue before
            // the cast.
            reActSession.TotalInputTokens = (int)Math.Min(int.MaxValue, SaturatingAdd(reActSession.TotalInputTokens, inputTokens));
            reActSession.TotalOutputTokens = (int)Math.Min(int.MaxValue, SaturatingAdd(reActSession.TotalOutputTokens, outputTokens));

            // A round counts as a tool round only when function results appeared in the stream; a
            // model that only requests calls does not advance the count.
            bool sawToolResult = currentRoundToolResults.Count > 0;
            if (sawToolResult)
                toolRoundsThisRun++;

            // RuntimeState is rebuilt on every read, so the totals are written back through the
            // setter.
            var estimatedInputTokens = EstimateInputTokens(reqMessages);
            // Reads a fresh copy that is updated below and then written back through the setter.
            var runtime = reActSession.RuntimeState;
            runtime.TotalInputTokens = SaturatingAdd(runtime.TotalInputTokens, inputTokens);
            runtime.TotalOutputTokens = SaturatingAdd(runtime.TotalOutputTokens, outputTokens);
            runtime.TotalEstimatedInputTokens = SaturatingAdd(runtime.TotalEstimatedInputTokens, estimatedInputTokens);
            runtime.CompletedModelRounds++;
            if (sawToolResult)
                runtime.CompletedToolRounds++;
            reActSession.RuntimeState = runtime;

            var finishReason = LastFinishReason(updates);
            // All text of the round is joined in stream order, so the final text covers the whole
            // reply, not just the last chunk.
            var outputText = string.Concat(updates
                .Where(update => !string.IsNullOrWhiteSpace(update.Text))
                .Select(update => update.Text));
            // Keeps the latest non-empty reply across rounds, so a silent closing round does not
            // erase earlier text.
            if (outputText.Length > 0)
                lastAssistantText = outputText;

            // The round's messages join the history before any loop warning, so the warning
            // follows the failed tool result it refers to.
            allMessages.AddRange(BuildMessagesFromUpdates(updates));
            if (!string.IsNullOrWhiteSpace(loopWarning))
                allMessages.Add(new ChatMessage(ChatRole.System, loopWarning));

            // ToolRoundIndex is 0 for rounds without tool results. Usage is flagged as estimated
            // when the provider reported no input tokens.
            var turn = new ReActTurnContext(
                reActSession.IterationCount,
                sawToolResult ? toolRoundsThisRun : 0,
                reqMessages,
                updates,
                new ReActTurnUsage(inputTokens, outputTokens, estimatedInputTokens, IsEstimated: inputTokens == 0),
                sawToolResult,
                !string.IsNullOrWhiteSpace(outputText),
                updates.Sum(update => update.Contents.OfType<FunctionCallContent>().Count()),
                currentRoundToolResults.Count,
                runtime,
                cancellationToken);

            if (TurnCheckpointAsync != null)
                await TurnCheckpointAsync(turn, cancellationToken).ConfigureAwait(false);

            if (TurnCompletedAsync != null)
                await TurnCompletedAsync(turn, cancellationToken).ConfigureAwait(false);

            // Sync control-state phase on the state bag for resilient/observable readers.
            reActSession.StateBag.SetValue("runtimeStateJson", System.Text.Json.JsonSerializer.Serialize(reActSession.RuntimeState, RuntimeStateJsonContext.Default.AgentRunState));

            // Rebuilds a single update from the joined text and the last finish reason for the
            // finish decision.
            var finalUpdate = new ChatResponseUpdate(ChatRole.Assistant, outputText) { FinishReason = finishReason };
            // The loop repeats only when ShouldOverrideFinish returns true. Otherwise the per-run
            // iteration count is reset and the run completes with the latest text.
            if (!ShouldOverrideFinish(reActSession, finalUpdate, sawToolResult))
            {
                reActSession.IterationCount = 0;
                reportingVerifiedResult = true;
                break;
            }

            // The gate is asked only after a tool round that is about to continue, never after the
            // final round.
            if (sawToolResult && ToolRoundApprovalGate != null
                && !await RequestToolRoundApprovalAsync(turn, cancellationToken).ConfigureAwait(false))
            {
                // The state bag already holds this turn's state from the write above; only the
                // public snapshot is refreshed here.
                LastRuntimeState = reActSession.RuntimeState.Clone();
                yield break;
            }
        }

        // A run that never produced text is not marked complete, though its state is still saved
        // below.
        if (reportingVerifiedResult && lastAssistantText != null)
        {
            var assistantMessages = new[] { new ChatMessage(ChatRole.Assistant, lastAssistantText) };
            reActSession.CompleteWithResult(new AgentResponse(assistantMessages), lastAssistantText);
        }
        reActSession.StateBag.SetValue("runtimeStateJson", System.Text.Json.JsonSerializer.Serialize(reActSession.RuntimeState, RuntimeStateJsonContext.Default.AgentRunState));
        LastRuntimeState = reActSession.RuntimeState.Clone();
    }

    /// <summary>
    /// In unattended scope the request is refused and recorded without asking the gate. Otherwise
    /// one request id ties together the requested event and its resolution event.
    /// </summary>
    private async Task<bool> RequestToolRoundApprovalAsync(ReActTurnContext turn, CancellationToken cancellationToken)
    {
        if (UnattendedExecutionScope.IsUnattended)
        {
            UnattendedExecutionScope.RecordDenied("tool_round_approval");
            return false;
        }

        // Example id: "coder:tool-round:3:" followed by a 32-digit hex GUID, so repeated requests
        // for the same round stay distinct.
        var requestId = $"{Name ?? "agent"}:tool-round:{turn.RoundIndex}:{Guid.NewGuid():N}";
        EventBridge?.PublishLifecycleEvent(new AgentStreamEvent
        {
            EventType = AgentStreamEventType.ApprovalRequested,
            AgentName = Name ?? string.Empty,
            RequestId = requestId,
            ActivityId = requestId,
            RequestType = "tool_round",
            LifecycleStatus = "requested",
            Detail = $"Continue after tool round {turn.ToolRoundIndex}",
            Attempt = turn.RoundIndex,
            TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        // Cancellation still publishes a resolved event marked cancelled before rethrowing. Other
        // exceptions from the gate propagate without a resolution event.
        try
        {
            var approved = await ToolRoundApprovalGate!(turn, cancellationToken).ConfigureAwait(false);
            EventBridge?.PublishLifecycleEvent(new AgentStreamEvent
            {
                EventType = AgentStreamEventType.ApprovalResolved,
                AgentName = Name ?? string.Empty,
                RequestId = requestId,
                ActivityId = requestId,
                RequestType = "tool_round",
                LifecycleStatus = approved ? "approved" : "rejected",
                Approved = approved,
                Detail = $"Continue after tool round {turn.ToolRoundIndex}",
                Attempt = turn.RoundIndex,
                TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            return approved;
        }
        catch (OperationCanceledException)
        {
            EventBridge?.PublishLifecycleEvent(new AgentStreamEvent
            {
                EventType = AgentStreamEventType.ApprovalResolved,
                AgentName = Name ?? string.Empty,
                RequestId = requestId,
                ActivityId = requestId,
                RequestType = "tool_round",
                LifecycleStatus = "cancelled",
                Approved = false,
                Detail = $"Continue after tool round {turn.ToolRoundIndex}",
                Attempt = turn.RoundIndex,
                TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            throw;
        }
    }

    /// <summary>
    /// Asks the host gate repeatedly while the plan awaits approval. Executing approves, Planning
    /// means revise and resubmit, and any other phase refuses. Unattended scope refuses without
    /// asking.
    /// </summary>
    private async Task<bool> WaitForPlanApprovalAsync(ReActSession session, CancellationToken cancellationToken)
    {
        if (UnattendedExecutionScope.IsUnattended)
        {
            UnattendedExecutionScope.RecordDenied("plan_approval");
            return false;
        }

        while (session.RuntimeState.Phase == AgentRunPhase.AwaitingApproval)
        {
            if (PlanApprovalGate == null)
            {
                _logger.LogWarning("ReActAgent {Name}: plan approval is required but no host gate is configured", Name);
                return false;
            }

            // The gate receives a clone and its answer is cloned again, so neither side can change
            // the session state through a shared reference.
            var decided = await PlanApprovalGate(session.RuntimeState.Clone(), cancellationToken).ConfigureAwait(false);
            session.RuntimeState = decided.Clone();
            if (decided.Phase == AgentRunPhase.Executing)
                return true;
            if (decided.Phase != AgentRunPhase.Planning)
                return false;

            // User feedback yields a distinct plan revision for the next attempt.
            if (TaskPlanner == null)
                return false;
            var currentStep = TaskPlanner.GetCurrentStep();
            // A fixed revision reason is used when the host gave none.
            var reason = string.IsNullOrWhiteSpace(decided.LastTransitionReason)
                ? "用户请求修订计划"
                : decided.LastTransitionReason;
            var revised = await TaskPlanner.RevisePlanAsync(
                currentStep?.Id, reason, cancellationToken).ConfigureAwait(false);
            if (!revised)
            {
                _logger.LogWarning("ReActAgent {Name}: plan revision failed after user feedback", Name);
                return false;
            }
            // The revised state comes from the planner, but run identity, objective, authority
            // epoch and usage totals are carried over from the host decision.
            var revisedState = TaskPlanner.ExportRuntimeState(null, null);
            revisedState.RunId = decided.RunId;
            revisedState.SessionId = decided.SessionId;
            revisedState.CorrelationId = decided.CorrelationId;
            revisedState.ParentCorrelationId = decided.ParentCorrelationId;
            revisedState.Objective = decided.Objective;
            // The revision always moves forward and is at least 1: 2 becomes 3, and -5 becomes 1.
            revisedState.PlanRevision = Math.Max(decided.PlanRevision + 1, 1);
            revisedState.AuthorityEpoch = decided.AuthorityEpoch;
            CopyUsageAccounting(decided, revisedState);
            revisedState.Phase = AgentRunPhase.Planning;

            // If the state machine refuses SubmitPlan, approval fails instead of looping on an
            // unsubmitted plan.
            var revisedMachine = new AgentRunStateMachine(revisedState);
            if (!revisedMachine.TryTransition(AgentRunAction.SubmitPlan, "revised plan submitted for user approval"))
                return false;
            session.RuntimeState = revisedMachine.State;
            RuntimeStateChanged?.Invoke(session.RuntimeState.Clone());
        }

        // Reached when the phase leaves AwaitingApproval without a direct answer, for example
        // after a submitted revision lands in another phase.
        return session.RuntimeState.Phase == AgentRunPhase.Executing;
    }

    /// <summary>
    /// Constructs completed responses from raw updates, including tool call metadata.
    /// </summary>
    private static List<ChatMessage> BuildMessagesFromUpdates(
        IReadOnlyList<ChatResponseUpdate> updates)
    {
        var messages = new List<ChatMessage>();
        ChatMessage? assistantMessage = null;
        ChatMessage? toolMessage = null;

        foreach (var update in updates)
        {
            foreach (var content in update.Contents ?? [])
            {
                // Content counts as a tool result either by its type or because the whole update
                // carries the Tool role.
                bool isTool = content is FunctionResultContent ||
                              update.Role == ChatRole.Tool;
                ChatMessage msg;
                if (isTool)
                {
                    toolMessage ??= new ChatMessage(ChatRole.Tool, string.Empty);
                    msg = toolMessage;
                }
                else
                {
                    assistantMessage ??= new ChatMessage(ChatRole.Assistant, string.Empty);
                    msg = assistantMessage;
                }
                msg.Contents.Add(content);
                if (isTool)
                {
                    // Each shared message is added to the list once, on its first content.
                    if (messages.Contains(msg) == false)
                        messages.Add(msg);
                }
                else if (messages.Contains(msg) == false)
                {
                    messages.Add(msg);
                }
            }

            // Fallback: when no typed content exists, use text from Text property
            if (!string.IsNullOrWhiteSpace(update.Text) &&
                !(update.Contents?.OfType<TextContent>().Any() == true))
            {
                // Covers updates that report text only through Text without a TextContent item, so
                // such text is not lost from the history.
                assistantMessage ??= new ChatMessage(ChatRole.Assistant, string.Empty);
                assistantMessage.Contents.Add(new TextContent(update.Text));
                if (!messages.Contains(assistantMessage))
                    messages.Add(assistantMessage);
            }
        }

        return messages;
    }

    // ── Budget & Step Control ──

    /// <summary>Returns the host rule limit for approved model-tool rounds.</summary>
    private int GetBoundedApprovedToolRoundLimit()
    {
        // A missing provider falls back to the default limit, and a negative answer counts as 0.
        // A positive AbsoluteMaxIterations caps the result, so approved 50 with a cap of 30 gives 30.
        var approvedLimit = Math.Max(0, GetApprovedToolRoundLimit?.Invoke() ?? Math.Clamp(_options.MaxToolRoundsPerRun, 1, 200));
        // A non-positive AbsoluteMaxIterations leaves the approved limit uncapped.
        return _options.AbsoluteMaxIterations > 0
            ? Math.Min(approvedLimit, _options.AbsoluteMaxIterations)
            : approvedLimit;
    }

    /// <summary>Instructs a bounded final response in the system prompt.</summary>
    private static List<ChatMessage> BuildClosingRoundMessages(List<ChatMessage> messages, int remainingRounds)
    {
        // The notice has one {0} slot, filled with the remaining round count in invariant culture.
        const string notice = "本轮还可执行 {0} 次工具往返。优先验证当前改动并保存已确认的成果。合并相互独立的检查，避免重复读取、更新待办或换方案。若有具体阻塞，请说明已验证的结果和剩余问题。";
        var text = string.Format(System.Globalization.CultureInfo.InvariantCulture, notice, remainingRounds);
        // Works on a copy so the notice reaches only this request and never the stored history.
        var closed = new List<ChatMessage>(messages);
        // The notice is appended to the first system message, or placed at the front when there is
        // none.
        var index = closed.FindIndex(message => message.Role == ChatRole.System);
        if (index >= 0)
            closed[index] = new ChatMessage(ChatRole.System, closed[index].Text + "\n\n" + text);
        else
            closed.Insert(0, new ChatMessage(ChatRole.System, text));
        return closed;
    }

    /// <summary>Extracts token usage from chat response updates.</summary>
    private static (long InputTokens, long OutputTokens) ExtractUsage(
        IReadOnlyList<ChatResponseUpdate> updates)
    {
        long totalInput = 0;
        long totalOutput = 0;

        foreach (var update in updates)
        {
            // Usage is summed across all updates of the round.
            if (UsageOf(update) is { } usage)
            {
                totalInput = SaturatingAdd(totalInput, usage.InputTokenCount ?? 0);
                totalOutput = SaturatingAdd(totalOutput, usage.OutputTokenCount ?? 0);
            }
        }

        return (totalInput, totalOutput);
    }

    /// <summary>An update's usage: its UsageContent, or a UsageDetails under the "Usage" additional property.</summary>
    internal static UsageDetails? UsageOf(ChatResponseUpdate update) =>
        update.Contents.OfType<UsageContent>().FirstOrDefault()?.Details ?? update.AdditionalProperties?.GetValueOrDefault("Usage") as UsageDetails;

    /// <summary>
    /// Conservatively estimates outbound text context. This is a sizing aid only.
    /// </summary>
    private static long EstimateInputTokens(IReadOnlyList<ChatMessage> messages)
    {
        // Only text, reasoning, call argument and result text are counted. Other content types add
        // nothing.
        var characters = messages.Sum(message => message.Contents?.Sum(content => content switch
        {
            TextContent text => text.Text?.Length ?? 0,
            TextReasoningContent reasoning => reasoning.Text?.Length ?? 0,
            FunctionCallContent call => (int?)call.Arguments?.ToString()?.Length ?? 0,
            FunctionResultContent result => (int?)result.Result?.ToString()?.Length ?? 0,
            _ => 0,
        }) ?? 0);
        // Four characters count as one token, rounded up: 10 characters give 3.
        return Math.Max(0, (characters + 3) / 4);
    }

    /// <summary>Adds usage counters without wrapping hostile or extreme provider data.</summary>
    private static long SaturatingAdd(long left, long right)
    {
        // Zero or negative amounts leave the total unchanged, so bad provider data can never lower
        // a counter.
        if (right <= 0) return left;
        // Sums that would pass long.MaxValue stop there; MaxValue - 5 plus 10 gives MaxValue.
        return left > long.MaxValue - right ? long.MaxValue : left + right;
    }

    private static int SaturatingIncrement(int value) => value == int.MaxValue ? int.MaxValue : value + 1;

    /// <summary>Reconstructs cumulative session counters from the runtime state.</summary>
    private static void RestoreUsageCounters(ReActSession session)
    {
        var state = session.RuntimeState;
        // Only counters that are still zero are restored, so totals already in the session are
        // never overwritten.
        if (session.TotalInputTokens == 0 && state.TotalInputTokens > 0)
            session.TotalInputTokens = (int)Math.Min(int.MaxValue, state.TotalInputTokens);
        if (session.TotalOutputTokens == 0 && state.TotalOutputTokens > 0)
            session.TotalOutputTokens = (int)Math.Min(int.MaxValue, state.TotalOutputTokens);
    }

    /// <summary>
    /// Copies the five usage and round totals so a revised plan keeps the run's accounting.
    /// </summary>
    private static void CopyUsageAccounting(AgentRunState source, AgentRunState target)
    {
        target.TotalInputTokens = source.TotalInputTokens;
        target.TotalOutputTokens = source.TotalOutputTokens;
        target.TotalEstimatedInputTokens = source.TotalEstimatedInputTokens;
        target.CompletedModelRounds = source.CompletedModelRounds;
        target.CompletedToolRounds = source.CompletedToolRounds;
    }

    /// <summary>
    /// Builds chat request options including absolute iteration enforcement.
    /// </summary>
    private ChatOptions BuildChatOptions(ReActSession session)
    {
        // Options are rebuilt for every request, so limits forced at the cap never carry over into
        // the stored options.
        var options = new ChatOptions
        {
            Temperature = _options.Temperature,
            MaxOutputTokens = _options.MaxOutputTokens
        };

        if (!string.IsNullOrWhiteSpace(_options.ModelOverride))
            options.ModelId = _options.ModelOverride;

        if (!string.IsNullOrWhiteSpace(_options.Effort))
        {
            options.AdditionalProperties ??= new();
            options.AdditionalProperties["reasoning_effort"] = _options.Effort;
        }

        // Tools and stop sequences are copied into new lists; adding "." below therefore leaves
        // the configured list untouched.
        if (_options.Tools is { Count: > 0 })
            options.Tools = new List<AITool>(_options.Tools);

        if (_options.StopSequences is { Count: > 0 })
            options.StopSequences = new List<string>(_options.StopSequences);

        // Once the absolute iteration count reaches the cap, the reply is limited to 256 tokens
        // and stops at the first period.
        if (_options.AbsoluteMaxIterations > 0 && session.AbsoluteIterationCount >= _options.AbsoluteMaxIterations)
        {
            options.MaxOutputTokens = 256;
            options.StopSequences ??= [];
            options.StopSequences.Add(".");
            _logger.LogWarning("ReActAgent {Name}: AbsoluteMaxIterations ({Max}) reached, forcing termination", Name, _options.AbsoluteMaxIterations);
        }

        return options;
    }

    private List<ChatMessage> WithPlanSummary(List<ChatMessage> messages)
    {
        // Nothing is added unless a planner is bound, active and returns a non-blank summary.
        if (TaskPlanner?.IsActive != true) return messages;

        var summary = TaskPlanner.GetPlanSummary();
        if (string.IsNullOrWhiteSpace(summary)) return messages;
        var reminder = "[Host execution plan]\n" + summary.TrimStart();
        // The reminder goes just before the last real user turn. For [system, user A, assistant,
        // user B] it lands at index 3; with no user turn it is appended.
        var lastNonReminder = messages.FindLastIndex(message => message.Role == ChatRole.User
            && message.AdditionalProperties?.ContainsKey(HostTurnReminder) != true);
        var next = new List<ChatMessage>(messages);
        next.Insert(lastNonReminder < 0 ? next.Count : lastNonReminder, CreateHostReminder(reminder));
        return next;
    }

    private static ChatMessage CreateHostReminder(string text) => new(ChatRole.User, text)
    {
        AdditionalProperties = new AdditionalPropertiesDictionary { [HostTurnReminder] = true },
    };

    // ── Tool Result Collection & Monitoring ──

    /// <summary>
    /// Collects tool call results from an update and records them as evidence.
    /// </summary>
    private void CollectToolResults(
        ChatResponseUpdate update,
        List<ToolResultPair> currentRoundToolResults,
        Dictionary<string, (string Name, string ArgsHash)> callInfoByCallId)
    {
        // Calls without an id are stored under the empty key, and a later call with the same id
        // replaces the earlier entry.
        foreach (var call in update.Contents?.OfType<FunctionCallContent>() ?? Array.Empty<FunctionCallContent>())
        {
            callInfoByCallId[call.CallId ?? ""] = (call.Name ?? "", call.Arguments?.ToString() ?? "");
        }

        foreach (var result in update.Contents?.OfType<FunctionResultContent>() ?? Array.Empty<FunctionResultContent>())
        {
            bool isSuccess = !IsFailure(result.Result?.ToString());
            var resultText = result.Result?.ToString() ?? "";
            currentRoundToolResults.Add(new ToolResultPair
            {
                ToolName = callInfoByCallId.TryGetValue(result.CallId ?? "", out var info) ? info.Name : result.CallId ?? "",
                IsSuccess = isSuccess,
                ErrorMessage = isSuccess ? null : resultText,
                ResultText = result.Result?.ToString(),
            });

            // Publish evidence at the tool boundary, once per call id.
            var callId = result.CallId ?? string.Empty;
            var observed = result.Result?.ToString() ?? string.Empty;
            var bundle = EvidenceBundle;
            // Evidence is added only to an unsealed bundle, only for non-blank call ids, and at
            // most once per call id.
            if (bundle is not null && !bundle.Sealed && !string.IsNullOrWhiteSpace(callId)
                && !bundle.Records.Any(record => record.Kind == EvidenceKind.Tool
                    && string.Equals(record.Subject, callId, StringComparison.Ordinal)))
            {
                bundle.Add(new EvidenceRecord
                {
                    Kind = EvidenceKind.Tool,
                    Source = Name ?? "agent",
                    Subject = callId,
                    Digest = ComputeEvidenceDigest(observed),
                    Detail = observed.Length <= 2048 ? observed : observed[..2048],
                    Success = isSuccess,
                });
            }
        }
    }

    private static string ComputeEvidenceDigest(string value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Checks tool calls in the update for loop detection and returns the warning to inject.
    /// </summary>
    private string CheckToolLoopAndInterrupt(
        ChatResponseUpdate update,
        Dictionary<string, (string Name, string ArgsHash)> callInfoByCallId)
    {
        if (ToolCallMonitor == null) return string.Empty;

        // Only failed results of calls seen in this round are checked, and the first detected loop
        // returns its warning at once.
        foreach (var callResult in update.Contents?.OfType<FunctionResultContent>() ?? Array.Empty<FunctionResultContent>())
        {
            var callId = callResult.CallId ?? "";
            if (!callInfoByCallId.TryGetValue(callId, out var info)) continue;

            bool isSuccess = !IsFailure(callResult.Result?.ToString());
            var argsHash = BraneRen.Core.Agent.ToolCallMonitor.ComputeArgHash(info.ArgsHash);
            if (!isSuccess && ToolCallMonitor.IsInLoop(info.Name, argsHash))
            {
                _logger.LogWarning("ReActAgent {Name}: tool loop detected for '{Tool}', injecting warning",
                    Name, info.Name);
                return ToolCallMonitor.GetLoopWarning(info.Name);
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Determines if a finish reason should be overridden (e.g., agent emitted Stop without text after tool results).
    /// </summary>
    private bool ShouldOverrideFinish(ReActSession session, ChatResponseUpdate update, bool sawToolResult)
    {
        // The absolute cap ends the run first, whatever the finish reason.
        if (_options.AbsoluteMaxIterations > 0 && session.AbsoluteIterationCount >= _options.AbsoluteMaxIterations)
            return false;

        // After tool execution, silence means the loop must continue; it is not
        // proof that the user-visible task completed.
        if (sawToolResult && update.FinishReason == ChatFinishReason.Stop && string.IsNullOrWhiteSpace(update.Text))
            return true;

        // Token truncation and content filtering end the run.
        if (update.FinishReason == ChatFinishReason.Length ||
            update.FinishReason == ChatFinishReason.ContentFilter)
            return false;

        return false;
    }

    // ── ExecuteStreamingAsync ─────────────────────────────────────────────

    /// <summary>Executes streaming via the ReAct event bridge, returning events as they arrive.</summary>
    public IAsyncEnumerable<AgentStreamEvent> ExecuteStreamingAsync(CancellationToken ct = default)
    {
        // Returns the bridge's event stream, or an empty sequence when no bridge is bound.
        if (EventBridge is not null)
        {
            return EventBridge.EventReader.ReadAllAsync(ct);
        }
        return AsyncEnumerable.Empty<AgentStreamEvent>();
    }
}
