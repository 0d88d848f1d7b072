/*
 * Asks a chat model to split a user request into at most five dependent steps, then tracks
 * progress locally, calling the model again only when a revision is requested. CreatePlanAsync
 * installs a plan and clears all tracking. The host then alternates GetCurrentStep with
 * ReviewAfterToolCalls, which moves step ids into the completed or failed set, stores evidence,
 * and answers Next, Retry, Revise, Continue or Complete. RevisePlanAsync keeps the completed steps
 * and the failed step, marks the failed one skipped, and appends the model's replacement steps.
 * ExportRuntimeState and RestoreRuntimeState map these sets, the evidence map and the plan
 * revision to and from AgentRunState.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace BraneRen.Core.Agent;

/// <summary>
/// 任务规划器：将复杂任务拆分为可执行的子任务序列，
/// 每步调用工具后评估结果，决定继续执行、调整计划或完成。
/// 计划生成时注入可用工具上下文；执行中可评审结果并动态调整。
/// </summary>
public class TaskPlanner
{
    /// <summary>
    /// Only CreatePlanAsync and RevisePlanAsync call the client; review and step selection never
    /// do.
    /// </summary>
    private readonly IChatClient _chatClient;
    private readonly ILogger _logger;

    /// <summary>
    /// A step whose id is in neither this set nor the failed set counts as pending.
    /// </summary>
    private readonly HashSet<string> _completedStepIds = new();
    /// <summary>
    /// GetCurrentStep and FindNextStep skip ids in this set, so a failed id is never offered again
    /// until the sets are cleared.
    /// </summary>
    private readonly HashSet<string> _failedStepIds = new();
    /// <summary>
    /// Evidence for each step id, replaced as a whole by any review that gathered at least one
    /// string.
    /// </summary>
    private readonly Dictionary<string, List<string>> _completionEvidence = new(StringComparer.Ordinal);
    /// <summary>
    /// Revision is 0 with no plan and 1 after CreatePlanAsync. RevisePlanAsync raises it before
    /// calling the model, so a revision that fails still advances it.
    /// </summary>
    private int _planVersion;
    /// <summary>
    /// Counts reviews since the last completed step that were all failures or had unmet criteria.
    /// Only completion, plan creation, restore and Reset set it back to zero.
    /// </summary>
    private int _stalledSteps;

    public ExecutionPlan? CurrentPlan { get; private set; }

    /// <summary>
    /// 可选的完成条件判定器。运行时会优先调用它来判断当前步骤是否真正完成，
    /// 只有条件满足后才会推进计划。若未注入，则回退到默认的启发式评估。
    /// </summary>
    public Func<PlanStep, IReadOnlyList<ToolResultPair>, string, bool>? CompletionCriteriaEvaluator { get; set; }

    /// <summary>
    /// 最近一次运行时注入的可验证任务契约，用于判定步骤的完成条件。
    /// </summary>
    public TaskSpec? TaskSpec { get; set; }

    /// <summary>
    /// 最近一次运行时注入的证据包，供完成条件判定使用。
    /// </summary>
    public EvidenceBundle? EvidenceBundle { get; set; }

    public bool IsActive => CurrentPlan != null;

    /// <summary>
    /// 将当前规划状态导出为统一运行态，供 Runtime/UI 复用。
    /// </summary>
    /// <param name="runId">运行编号。为空时使用空串。</param>
    /// <param name="sessionId">会话标识。为空时使用空串。</param>
    /// <returns>与当前计划镜像的统一运行态对象。</returns>
    public AgentRunState ExportRuntimeState(string? runId = null, string? sessionId = null)
    {
        // A phase of Planning is reported whenever a plan exists, otherwise Inactive. Completed wins
        // over Failed, where a "skipped" status also counts as Failed; everything else is Pending.
        AgentRunState state = new()
        {
            RunId = runId ?? string.Empty,
            SessionId = sessionId ?? string.Empty,
            PlanRevision = _planVersion,
            Objective = CurrentPlan?.OriginalUserMessage ?? string.Empty,
            Phase = CurrentPlan == null ? AgentRunPhase.Inactive : AgentRunPhase.Planning,
            Steps = CurrentPlan?.Steps.Select(s => new PlanStepState
            {
                StepId = s.Id,
                Description = s.Description,
                DependsOn = s.DependsOn?.ToList() ?? new List<string>(),
                CompletionCriteria = s.CompletionCriteria,
                Status = _completedStepIds.Contains(s.Id)
                    ? PlanStepStatus.Completed
                    : _failedStepIds.Contains(s.Id) || s.Status == "skipped"
                        ? PlanStepStatus.Failed
                        : PlanStepStatus.Pending,
                CompletionEvidence = _completionEvidence.TryGetValue(s.Id, out List<string>? evidence)
                    ? evidence.ToList()
                    : new List<string>()
            }).ToList() ?? new List<PlanStepState>(),
            UpdatedAt = DateTimeOffset.UtcNow
        };

        // The dependency and evidence lists in the result are new lists, so a caller editing them
        // does not change the planner's own state.
        return state;
    }

    /// <summary>
    /// 用统一运行态恢复内部规划循环状态。
    /// 该方法用于会话恢复或跨入口共享计划状态。
    /// </summary>
    /// <param name="state">待恢复的运行态。</param>
    public void RestoreRuntimeState(AgentRunState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // A state without a plan acts as a full reset and drops any current plan.
        if (!state.HasPlan)
        {
            Reset();
            return;
        }

        // The Status strings rebuilt here are informational. Progress comes from the id sets
        // filled below, although ExportRuntimeState does read "skipped".
        CurrentPlan = new ExecutionPlan
        {
            OriginalUserMessage = state.Objective,
            CreatedAt = state.UpdatedAt.UtcDateTime,
            Steps = state.Steps.Select(s => new PlanStep
            {
                Id = s.StepId,
                Description = s.Description,
                DependsOn = s.DependsOn.ToList(),
                CompletionCriteria = s.CompletionCriteria,
                Status = s.Status switch
                {
                    PlanStepStatus.Completed => "completed",
                    PlanStepStatus.Skipped => "skipped",
                    PlanStepStatus.Failed => "failed",
                    _ => "pending"
                }
            }).ToList()
        };

        // Clearing first stops ids left from an earlier plan from marking steps of the restored
        // one.
        _completedStepIds.Clear();
        _failedStepIds.Clear();
        _completionEvidence.Clear();

        foreach (PlanStepState step in state.Steps)
        {
            if (step.Status == PlanStepStatus.Completed)
            {
                _completedStepIds.Add(step.StepId);
            }
            else if (step.Status is PlanStepStatus.Skipped or PlanStepStatus.Failed)
            {
                // Skipped and Failed both go into the failed set, and export maps that set to
                // Failed. A Failed step therefore round-trips unchanged, while a Skipped step
                // comes back as Failed.
                _failedStepIds.Add(step.StepId);
            }

            // Empty evidence is not stored, and export returns an empty list for such steps either
            // way.
            if (step.CompletionEvidence.Count > 0)
            {
                _completionEvidence[step.StepId] = step.CompletionEvidence.ToList();
            }
        }

        // A restored plan is at least revision 1 even if the state says 0, keeping it distinct
        // from the no-plan value that Reset uses.
        _planVersion = Math.Max(1, state.PlanRevision);
        // The stall count is not part of AgentRunState, so a restore starts counting afresh.
        _stalledSteps = 0;
    }

    public TaskPlanner(IChatClient chatClient, ILogger? logger = null)
    {
        _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));
        // The null logger lets every later log call run without null checks.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>
    /// 分析用户请求，结合可用工具列表生成结构化计划。
    /// </summary>
    public async Task<bool> CreatePlanAsync(
        string userMessage,
        IReadOnlyList<string> toolNames,
        CancellationToken ct = default)
    {
        // Null, blank or short messages, such as a ten-character greeting, never reach the model.
        // The method returns false and leaves any existing plan in place.
        if (string.IsNullOrWhiteSpace(userMessage) || userMessage.Length < 15)
        {
            _logger.LogDebug("TaskPlanner: skipped (message too short, len={Len})", userMessage?.Length ?? 0);
            return false;
        }

        // A placeholder keeps the tool line present in the prompt when the list is empty.
        string toolList = toolNames.Count > 0 ? string.Join(", ", toolNames) : "(无可用工具)";

        // The $$ raw string interpolates only with double braces, so the single braces of the JSON
        // example stay literal. The prompt asks for an empty steps array when one step suffices,
        // and the code treats that as "no plan".
        string planPrompt = $$"""

你是任务规划助手。将以下用户请求拆分为最多 5 个有序子任务，每个子任务应包含：
1. id：唯一标识（如 step_1）
2. description：子任务具体内容
3. dependsOn：依赖的前置子任务 id 列表（可为空数组 []）
4. completionCriteria：判定该子任务完成的明确标准
5. estimatedTool：预计使用的工具名（若无则填 "none"）

判断规则：
- 如果任务仅需 1 步即可完成，返回空的 "steps": []，表示无需规划
- 如果任务需要多步协作，拆分粒度以"每个子任务可独立执行"为准
- dependsOn 表示必须在前置任务完成后才能开始
- 每个子任务的 completionCriteria 必须可客观判定
- 可优先使用可机读格式：contains:<片段>、tool:<工具名> 或 success；自然语言标准由宿主回调判定

可用工具：{{toolList}}

用户请求：<user_request>{{userMessage}}</user_request>

只返回以下 JSON 格式（不要 markdown 包裹，不要注释）：
{"steps":[{"id":"step_1","description":"...","dependsOn":[],"completionCriteria":"...","estimatedTool":"..."}]}

""";

        try
        {
            List<ChatMessage> messages = [new ChatMessage(ChatRole.User, planPrompt)];
            // The output cap is 1024 tokens. A reply cut off mid-JSON fails to deserialize, lands
            // in the catch block, and yields false.
            ChatOptions options = new()
            {
                Temperature = 0.1f,
                MaxOutputTokens = 1024,
                ResponseFormat = ChatResponseFormat.Json
            };
            var response = await _chatClient
                .GetResponseAsync(messages, options, ct)
                .ConfigureAwait(false);

            string responseText = response.Text;
            if (string.IsNullOrWhiteSpace(responseText))
            {
                _logger.LogWarning("TaskPlanner: LLM returned empty plan");
                return false;
            }

            // Code fences and trailing commas are removed before parsing.
            responseText = RepairJson(responseText);
            // Case-insensitive matching maps the prompt's camelCase keys, such as dependsOn, onto
            // the PascalCase properties.
            TaskPlanResponse? rawJson = JsonSerializer.Deserialize<TaskPlanResponse>(responseText,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // No steps means a single-step task. It returns false without touching the current
            // plan or its tracking.
            if (rawJson?.Steps == null || rawJson.Steps.Count == 0)
            {
                _logger.LogDebug("TaskPlanner: single-step task, no plan needed");
                return false;
            }

            // Prior state is replaced only after a successful parse. Step ids are used as the
            // model gave them, so duplicate ids share one entry in each id set.
            CurrentPlan = new ExecutionPlan
            {
                Steps = rawJson.Steps,
                OriginalUserMessage = userMessage,
                CreatedAt = DateTime.UtcNow
            };
            _completedStepIds.Clear();
            _failedStepIds.Clear();
            _completionEvidence.Clear();
            _stalledSteps = 0;
            _planVersion = 1;

            _logger.LogInformation(
                "TaskPlanner: created plan v{Version} with {StepCount} steps",
                _planVersion, CurrentPlan.Steps.Count);

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation, including malformed JSON, is logged and
            // reported as false. Cancellation propagates to the caller.
            _logger.LogWarning(ex, "TaskPlanner: plan creation failed, skipping planning");
            return false;
        }
    }

    /// <summary>
    /// 评审工具执行结果，判定是否满足当前步骤的完成条件。
    /// 纯逻辑层（同步），不调用 LLM。
    /// </summary>
    public PlanReviewResult ReviewAfterToolCalls(
        string currentStepId,
        IReadOnlyList<ToolResultPair> toolResults,
        string llmFinalAnswer)
    {
        // Without a plan every review returns Continue and changes nothing.
        if (!IsActive || CurrentPlan == null)
            return new PlanReviewResult { Action = PlanAction.Continue };

        // A round is a failure only if at least one result failed and none succeeded. An empty
        // list is neither, so it falls through to the final Continue.
        bool hasSuccess = toolResults.Any(r => r.IsSuccess);
        if (toolResults.Any(r => !r.IsSuccess) && !hasSuccess)
        {
            // A null step id is recorded under "unknown".
            _failedStepIds.Add(currentStepId ?? "unknown");
            _stalledSteps++;

            // For example, if the previous review had unmet criteria (stall count 1), an
            // all-failed round makes it 2 and yields Revise. A first all-failed round after a
            // completion makes it 1 and yields Retry.
            if (_stalledSteps >= 2)
            {
                _logger.LogWarning(
                    "TaskPlanner: stalled after {StallCount} consecutive failures, suggesting plan revision",
                    _stalledSteps);
                return new PlanReviewResult
                {
                    Action = PlanAction.Revise,
                    Reason = $"工具连续 {_stalledSteps} 轮调用失败，建议重新规划子任务或换用其他工具",
                    SuggestedNewOrder = SuggestAlternativeSteps(currentStepId)
                };
            }

            // The step id is already in the failed set at this point, so GetCurrentStep and
            // FindNextStep skip it from now on.
            return new PlanReviewResult
            {
                Action = PlanAction.Retry,
                Reason = "当前步骤 '" + currentStepId + "' 工具调用失败，请重试或换用不同参数"
            };
        }

        // Mixed results count as success: one successful call is enough to check the step's
        // criteria.
        if (hasSuccess && currentStepId != null)
        {
            PlanStep? currentStep = CurrentPlan.Steps
                .FirstOrDefault(s => string.Equals(s.Id, currentStepId, StringComparison.Ordinal));

            // If the id is not in the plan, currentStep is null and the step is marked completed
            // below without any criteria check.
            if (currentStep != null && !IsCompletionCriteriaSatisfied(currentStep, toolResults, llmFinalAnswer))
            {
                // Unmet criteria raise the stall count but return Continue. Only the all-failure
                // branch compares the count against the threshold.
                _stalledSteps++;
                List<string> evidence = CollectCompletionEvidence(toolResults, llmFinalAnswer);
                if (evidence.Count > 0)
                {
                    // Earlier evidence survives a round that gathered nothing.
                    _completionEvidence[currentStepId] = evidence;
                }

                return new PlanReviewResult
                {
                    Action = PlanAction.Continue,
                    Reason = "步骤 '" + currentStepId + "' 的完成条件尚未满足，继续收集证据",
                    CompletionCriteriaSatisfied = false,
                    CompletionEvidence = evidence
                };
            }

            _completedStepIds.Add(currentStepId);
            List<string> completionEvidence = CollectCompletionEvidence(toolResults, llmFinalAnswer);
            if (completionEvidence.Count > 0)
            {
                _completionEvidence[currentStepId] = completionEvidence;
            }
            _stalledSteps = 0;

            // Complete means no ready step exists after the current one. Earlier pending steps,
            // and later steps with unmet dependencies, are not considered.
            PlanStep? nextStep = FindNextStep(currentStepId);
            if (nextStep != null)
            {
                return new PlanReviewResult
                {
                    Action = PlanAction.Next,
                    Reason = $"步骤 '{currentStepId}' 完成，建议进行下一步: '{nextStep.Description}'",
                    NextStepId = nextStep.Id,
                    CompletionCriteriaSatisfied = true,
                    CompletionEvidence = completionEvidence
                };
            }

            return new PlanReviewResult
            {
                Action = PlanAction.Complete,
                Reason = "所有子任务已完成",
                CompletionCriteriaSatisfied = true,
                CompletionEvidence = completionEvidence
            };
        }

        // Reached with an empty result list, or with successes but a null step id.
        return new PlanReviewResult
        {
            Action = PlanAction.Continue,
            CompletionCriteriaSatisfied = false
        };
    }

    /// <summary>
    /// 当某个步骤失败时，请求 LLM 重新规划剩余步骤（修订）。
    /// </summary>
    public async Task<bool> RevisePlanAsync(
        string failedStepId,
        string failureReason,
        CancellationToken ct = default)
    {
        // With no plan, not even the revision number changes.
        if (CurrentPlan == null) return false;

        _planVersion++;
        // Each line lists the step id, its description and its dependencies joined by commas, or a
        // placeholder word when there are none.
        string currentPlanSummary = string.Join("\n",
            CurrentPlan.Steps.Select(s =>
            {
                string dependencyText = s.DependsOn?.Count > 0
                    ? string.Join(",", s.DependsOn)
                    : "无";
                return $"- {s.Id} {s.Description}（依赖：[{dependencyText}]）";
            }));

        string revisePrompt = $$"""

当前执行计划 version {{_planVersion - 1}};
{{currentPlanSummary}}

已完成步骤：{{string.Join(", ", _completedStepIds)}}
失败步骤：{{string.Join(", ", _failedStepIds)}}

步骤 '{{failedStepId}}' 失败原因：{{failureReason}}

请调整计划：
1. 标记失败步骤为可选/跳过，或将失败信息传递给下游步骤
2. 如有必要，新增替代步骤
3. 保持未完成步骤的正确执行顺序

返回 JSON（不要 markdown 包裹）：
{"revisedSteps":[{"id":"...","description":"...","dependsOn":[],"completionCriteria":"..."}],"reason":"调整说明"}

""";

        try
        {
            List<ChatMessage> messages = [new ChatMessage(ChatRole.User, revisePrompt)];
            ChatOptions options = new()
            {
                Temperature = 0.2f,
                MaxOutputTokens = 1024,
                ResponseFormat = ChatResponseFormat.Json
            };
            var response = await _chatClient
                .GetResponseAsync(messages, options, ct)
                .ConfigureAwait(false);

            string responseText = response.Text;
            if (string.IsNullOrWhiteSpace(responseText)) return false;

            responseText = RepairJson(responseText);
            PlanReviseResponse? revised = JsonSerializer.Deserialize<PlanReviseResponse>(responseText,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (revised?.RevisedSteps == null || revised.RevisedSteps.Count == 0) return false;

            // Completed steps and the failed step are kept in their original order. Every other
            // unfinished step is dropped and replaced by the model's list, appended after them.
            // For example, with steps 1–4 where 1 is done and 2 failed, steps 1 and 2 stay and the
            // revised steps follow.
            List<PlanStep> untouchedSteps = CurrentPlan.Steps
                .Where(s => _completedStepIds.Contains(s.Id) || s.Id == failedStepId)
                .ToList();

            // Marking the step skipped makes ExportRuntimeState report it as Failed. Its id also
            // stays in the failed set.
            foreach (PlanStep step in untouchedSteps)
            {
                if (step.Id == failedStepId)
                    step.Status = "skipped";
            }

            // The id sets are not cleared. A revised step that reuses the failed id is therefore
            // skipped, and one reusing a completed id counts as already done.
            CurrentPlan.Steps = untouchedSteps.Concat(revised.RevisedSteps).ToList();

            _logger.LogInformation(
                "TaskPlanner: plan revised to v{Version}, now {StepCount} steps. Reason: {Reason}",
                _planVersion, CurrentPlan.Steps.Count, revised.Reason);

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "TaskPlanner: plan revision failed");
            return false;
        }
    }

    /// <summary>
    /// 获取当前应执行的下一个待办步骤。
    /// </summary>
    public PlanStep? GetCurrentStep()
    {
        // Picks the first step in plan order that is neither completed nor failed and whose
        // dependencies are all completed. A dependency on a failed or unknown id blocks that step
        // permanently.
        return CurrentPlan?.Steps
            .FirstOrDefault(s => !_completedStepIds.Contains(s.Id) && !_failedStepIds.Contains(s.Id)
                && (s.DependsOn == null || s.DependsOn.All(d => _completedStepIds.Contains(d))));
    }

    /// <summary>
    /// 构建当前计划的上下文摘要，用于注入 LLM 系统提示。
    /// </summary>
    public string GetPlanSummary()
    {
        if (CurrentPlan == null) return string.Empty;

        StringBuilder stringBuilder = new();
        stringBuilder.AppendLine("\n## 当前执行计划");
        foreach (PlanStep step in CurrentPlan.Steps)
        {
            // Failed and skipped steps share the skipped label in the summary.
            string status = _completedStepIds.Contains(step.Id)
                ? "✓ 完成"
                : _failedStepIds.Contains(step.Id)
                    ? "✗ 跳过"
                    : "▶ 待执行";
            stringBuilder.AppendLine($"- [{status}] {step.Id}: {step.Description}");
        }
        return stringBuilder.ToString();
    }

    public void Reset()
    {
        CurrentPlan = null;
        _completedStepIds.Clear();
        _failedStepIds.Clear();
        _completionEvidence.Clear();
        _planVersion = 0;
        _stalledSteps = 0;
    }

    // ========= 内部辅助方法 =========

    private bool IsCompletionCriteriaSatisfied(
        PlanStep step,
        IReadOnlyList<ToolResultPair> toolResults,
        string llmFinalAnswer)
    {
        // A host evaluator overrides every rule below, including the case of empty criteria.
        if (CompletionCriteriaEvaluator != null)
        {
            return CompletionCriteriaEvaluator(step, toolResults, llmFinalAnswer);
        }

        string criteria = step.CompletionCriteria?.Trim() ?? string.Empty;
        // Empty criteria let the step complete on any review that had a success.
        if (string.IsNullOrWhiteSpace(criteria))
        {
            return true;
        }

        // The criterion is matched by step id, ignoring case. If none matches, one is built from
        // the step's own text. With a TaskSpec set, the prefix rules below are never reached.
        if (TaskSpec != null)
        {
            TaskCriterion criterion = TaskSpec.Criteria.FirstOrDefault(c => string.Equals(c.Id, step.Id, StringComparison.OrdinalIgnoreCase))
                ?? new TaskCriterion { Id = step.Id, Statement = criteria };

            return DefaultCompletionAssertions.IsSatisfied(TaskSpec, criterion, toolResults, llmFinalAnswer, EvidenceBundle);
        }

        // For example, "contains: done" gives the needle "done", which is searched
        // case-insensitively in the joined evidence. An empty needle never matches.
        if (criteria.StartsWith("contains:", StringComparison.OrdinalIgnoreCase))
        {
            string needle = criteria["contains:".Length..].Trim();
            string evidenceText = string.Join("\n", CollectCompletionEvidence(toolResults, llmFinalAnswer));
            return needle.Length > 0 && evidenceText.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }

        if (criteria.StartsWith("tool:", StringComparison.OrdinalIgnoreCase))
        {
            string toolName = criteria["tool:".Length..].Trim();
            return toolResults.Any(r => r.IsSuccess && string.Equals(r.ToolName, toolName, StringComparison.OrdinalIgnoreCase));
        }

        // Criteria starting with "success", such as "successful", and any unrecognised
        // natural-language text both reduce to "any call succeeded". ReviewAfterToolCalls calls
        // this only when some call has succeeded, so from there both are always true.
        if (criteria.StartsWith("success", StringComparison.OrdinalIgnoreCase))
        {
            return toolResults.Any(r => r.IsSuccess);
        }

        return toolResults.Any(r => r.IsSuccess);
    }

    private static List<string> CollectCompletionEvidence(
        IReadOnlyList<ToolResultPair> toolResults,
        string llmFinalAnswer)
    {
        // Only successful, non-blank results are kept, trimmed and in input order. The final
        // answer, if any, is appended last.
        List<string> evidence = toolResults
            .Where(r => r.IsSuccess && !string.IsNullOrWhiteSpace(r.ResultText))
            .Select(r => r.ResultText!.Trim())
            .ToList();

        if (!string.IsNullOrWhiteSpace(llmFinalAnswer))
        {
            evidence.Add(llmFinalAnswer.Trim());
        }

        return evidence;
    }

    private PlanStep? FindNextStep(string currentStepId)
    {
        if (CurrentPlan == null) return null;

        // An unknown id gives -1, so the scan starts at index 0 and covers the whole plan.
        int currentIndex = CurrentPlan.Steps.FindIndex(s => s.Id == currentStepId);
        for (int i = currentIndex + 1; i < CurrentPlan.Steps.Count; i++)
        {
            PlanStep step = CurrentPlan.Steps[i];
            if (!_completedStepIds.Contains(step.Id) && !_failedStepIds.Contains(step.Id))
            {
                if (step.DependsOn == null || step.DependsOn.All(d => _completedStepIds.Contains(d)))
                {
                    return step;
                }
            }
        }

        return null;
    }

    private List<string>? SuggestAlternativeSteps(string? failedStepId)
    {
        return null;
    }

    /// <summary>
    /// For example, "```json\n{\"a\":1,}\n```" loses its opening fence line and its closing fence,
    /// and ",}" becomes "}". A leading fence with no newline after it has only its three backticks
    /// removed.
    /// </summary>
    private static string RepairJson(string text)
    {
        string cleaned = text.Trim();
        if (cleaned.StartsWith("```"))
        {
            int lineEnd = cleaned.IndexOf('\n');
            cleaned = lineEnd >= 0 ? cleaned[(lineEnd + 1)..] : cleaned[3..];
        }
        int lastCodeBlock = cleaned.LastIndexOf("```", StringComparison.Ordinal);
        if (lastCodeBlock >= 0)
            cleaned = cleaned[..lastCodeBlock];

        // Commas followed only by whitespace before a closing brace or bracket are dropped.
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @",\s*([}\]])", "$1");
        return cleaned.Trim();
    }
}

#region 数据模型

/// <summary>
/// RevisePlanAsync replaces Steps as a whole list rather than editing it in place.
/// </summary>
public class ExecutionPlan
{
    public List<PlanStep> Steps { get; set; } = new();
    public string OriginalUserMessage { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// The planner writes "pending", "completed", "failed" or "skipped" to Status. A null DependsOn
/// means the step has no dependencies.
/// </summary>
public class PlanStep
{
    public string Id { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string>? DependsOn { get; set; }
    public string CompletionCriteria { get; set; } = string.Empty;
    public string Status { get; set; } = "pending";
    public string? EstimatedTool { get; set; }
}

public class PlanReviewResult
{
    public PlanAction Action { get; set; }
    public string? Reason { get; set; }
    public string? NextStepId { get; set; }
    public List<string>? SuggestedNewOrder { get; set; }
    public bool CompletionCriteriaSatisfied { get; set; }
    public List<string> CompletionEvidence { get; set; } = new();
}

/// <summary>
/// The planner reads IsSuccess, ToolName and ResultText; it never reads ErrorMessage.
/// </summary>
public class ToolResultPair
{
    public string ToolName { get; set; } = string.Empty;
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ResultText { get; set; }
}

/// <summary>
/// These types match the "steps" and "revisedSteps" JSON keys that the two prompts ask the model
/// for.
/// </summary>
internal sealed class TaskPlanResponse
{
    public List<PlanStep> Steps { get; set; } = new();
}

internal sealed class PlanReviseResponse
{
    public List<PlanStep> RevisedSteps { get; set; } = new();
    public string? Reason { get; set; }
}

#endregion
