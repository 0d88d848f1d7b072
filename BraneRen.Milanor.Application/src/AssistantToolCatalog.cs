/*
 * Holds the fixed list of assistant tools and turns it into the text block given to the intent
 * model. Each entry records its inputs, whether it changes state or needs confirmation, and an
 * optional action name that the catalog service checks against the caller's permissions. It also
 * maps intent labels to tool names for the router when the model proposes none.
 */
namespace BraneRen.Milanor.Application;

using BraneRen.Milanor.Contracts;

public static class AssistantToolCatalog
{
    /// <summary>
    /// Renders the whole unfiltered catalog, unlike the per-actor list the router builds.
    /// </summary>
    public static string Prompt => BuildPrompt(All);

    /// <summary>
    /// Each tool becomes one line: name, description, comma-joined required inputs or a "none"
    /// marker when the list is empty, then two yes/no flags for state change and confirmation.
    /// Lines are joined with "\n" in the order given.
    /// </summary>
    public static string BuildPrompt(IEnumerable<AssistantToolDefinition> tools) =>
        string.Join("\n", tools.Select(tool => $"- {tool.Name}: {tool.Description}；需要参数：{(tool.RequiredInputs.Count == 0 ? "无" : string.Join(",", tool.RequiredInputs))}；改变状态：{(tool.ChangesState ? "是" : "否")}；需要确认：{(tool.RequiresConfirmation ? "是" : "否")}"));

    /// <summary>
    /// Three legacy intent labels are aliased to tools; any other label resolves only if it equals
    /// a tool name ignoring case, so " VIEW_PROFILE" returns "view_profile" and an unmatched label
    /// returns null. The intent must not be null, since it is trimmed first.
    /// </summary>
    public static string? ResolveForIntent(string intent)
    {
        var normalized = intent.Trim().ToLowerInvariant();
        if (normalized is "task_recruitment")
        {
            return "draft_task";
        }

        if (normalized is "supplier_discovery")
        {
            return "find_tasks";
        }

        if (normalized is "my_tasks")
        {
            return "view_my_tasks";
        }

        return All.FirstOrDefault(tool => string.Equals(tool.Name, normalized, StringComparison.OrdinalIgnoreCase))?.Name;
    }

    /// <summary>
    /// The service parses requiredAction as a MilanorAction, ignoring case, so a value that fails
    /// to parse hides the tool from everyone. taskScoped defaults to false.
    /// </summary>
    private static AssistantToolDefinition Tool(string name, string description, string category, bool changesState, bool requiresConfirmation, IReadOnlyList<string> requiredInputs, string? requiredAction = null, bool taskScoped = false) =>
        new(name, description, category, changesState, requiresConfirmation, requiredInputs, requiredAction, taskScoped);

    /// <summary>
    /// Order here is kept both in the prompt and in the filtered per-actor list. Entries with no
    /// required action are offered to every signed-in actor.
    /// </summary>
    public static IReadOnlyList<AssistantToolDefinition> All { get; } =
    [
        Tool("view_my_tasks", "查看当前用户发布和接取的任务及待处理事项", "task_query", false, false, []),
        Tool("view_available_tasks", "查看当前可以接取的公开任务", "task_query", false, false, []),
        Tool("search_tasks", "按工作内容、时间、地点、类型和奖励条件筛选任务", "task_query", false, false, ["query"]),
        Tool("view_task_detail", "查看任务详情、接取记录、交付要求和当前进度", "task_query", false, false, ["taskId"]),
        Tool("discuss_task", "围绕一个已有任务咨询状态、进度、交付要求和下一步操作", "task_query", false, false, ["taskId", "message"], null, true),
        Tool("draft_task", "根据自然语言整理任务需求并动态追问缺失条件", "task_intake", true, false, ["message"]),
        Tool("publish_task", "提交已经确认的任务草稿，进入自动发布或风险审核流程", "task_intake", true, true, ["intakeRunId"]),
        Tool("start_clarification", "开始对任务草稿进行必要条件确认", "task_intake", true, true, ["taskId"], "StartClarification", true),
        Tool("confirm_task_version", "确认整理后的任务标题、描述和版本内容", "task_intake", true, true, ["taskId", "title", "description"], "ConfirmVersion", true),
        Tool("update_task", "根据用户确认后的修改草案更新已有任务标题和说明", "task_lifecycle", true, true, ["taskId", "title", "description"], "UpdateTask", true),
        Tool("find_tasks", "根据用户能做的工作和可用条件匹配任务", "task_matching", false, false, ["message"]),
        Tool("view_candidate_task", "展示匹配任务的详情、执行清单和奖励条件", "task_matching", false, false, ["taskId"]),
        Tool("claim_task", "在用户确认任务详情后接取任务，接取成功后即可执行", "task_engagement", true, true, ["taskId"], "ClaimTask", true),
        Tool("apply_task", "提交报名或比稿申请，等待需求方选择", "task_engagement", true, true, ["taskId"], "ClaimTask", true),
        Tool("submit_delivery", "提交交付内容、数量和证明材料", "task_delivery", true, true, ["taskId", "assignmentId", "content"], "SubmitDelivery", true),
        Tool("precheck_delivery", "对交付物执行运营或质量预检", "task_delivery", true, false, ["taskId", "assignmentId"], "PrecheckDelivery", true),
        Tool("accept_delivery", "由需求方确认已审阅的指定版本交付物通过验收", "task_delivery", true, true, ["taskId", "assignmentId", "submissionNumber", "expectedRevision"], "AcceptTask", true),
        Tool("request_rework", "对已审阅的交付提出普通返工要求，保留原始材料与约定", "task_delivery", true, true, ["taskId", "assignmentId", "submissionNumber", "expectedRevision", "reason"], "AcceptTask", true),
        Tool("open_dispute", "对交付、验收或任务条件发起争议", "task_delivery", true, true, ["taskId", "assignmentId", "reason"], "OpenDispute", true),
        Tool("resolve_dispute", "由运营处理明确指定的争议并给出裁决", "operations", true, true, ["taskId", "disputeId", "resolution"], "ResolveDispute", true),
        Tool("release_assignment", "主动退出接取任务并释放名额", "task_engagement", true, true, ["taskId", "assignmentId", "reason"], "ReleaseAssignment", true),
        Tool("assign_supplier", "需求方或运营将任务名额分配给指定参与者", "task_engagement", true, true, ["taskId", "supplierId"], "AssignSupplier", true),
        Tool("approve_application", "需求方通过报名申请", "task_engagement", true, true, ["taskId", "assignmentId"], "ManageAssignments", true),
        Tool("reject_application", "需求方拒绝报名申请", "task_engagement", true, true, ["taskId", "assignmentId", "reason"], "ManageAssignments", true),
        Tool("pick_winner", "从比稿参与者中选定最终接取者", "task_engagement", true, true, ["taskId", "assignmentId"], "ManageAssignments", true),
        Tool("release_reward_stage", "释放分阶段奖励的指定阶段", "settlement", true, true, ["taskId", "assignmentId", "stageKey"], "SettleReward", true),
        Tool("settle_reward", "登记需求方打款结果并完成 Demo 结算", "settlement", true, true, ["taskId", "assignmentId"], "SettleReward", true),
        Tool("close_task", "在履约和结算完成后关闭任务", "task_lifecycle", true, true, ["taskId"], "CloseTask", true),
        Tool("cancel_task", "取消当前用户发布且尚未完成的任务", "task_lifecycle", true, true, ["taskId", "reason"], "CancelTask", true),
        Tool("view_profile", "查看当前用户资料、权限和任务统计", "account", false, false, []),
        Tool("view_task_templates", "查看当前可用的任务类型和字段规则", "task_intake", false, false, []),
        Tool("operations_review", "运营 Agent 审核任务风险、完整性和异常迹象", "operations", true, false, ["taskId"], "ViewOperations", false),
        Tool("operations_precheck", "运营 Agent 检查交付物是否符合任务模板", "operations", true, false, ["taskId", "assignmentId"], "ViewOperations", false),
        Tool("view_human_actions", "查看需要运营人工处理的风险或异常动作", "operations", false, false, [], "ViewOperations"),
        Tool("resolve_human_action", "处理并关闭运营人工动作", "operations", true, true, ["actionId", "resolution"], "ViewOperations", false),
        Tool("view_operations_overview", "查看运营任务、风险、队列和运行概览", "operations", false, false, [], "ViewOperations"),
        Tool("view_audit", "查看任务、权限和 Agent 操作审计", "operations", false, false, [], "ViewAudit"),
        Tool("manage_users", "查看和管理用户、角色及运营后台权限", "operations", true, true, [], "ManageActors"),
        Tool("manage_business_agent_configuration", "查看或调整业务 Agent、模型和提示词配置", "operations", true, true, [], "ManageBusinessAgentConfiguration")
    ];
}
