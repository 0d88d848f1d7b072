namespace BraneRen.Milanor.Contracts;

/// <summary>请求招生智能助手为业务动作生成可执行计划。</summary>
public sealed record AssistantActionPlanRequest(
    string ToolName,
    Guid? TaskId = null,
    Guid? AssignmentId = null);

/// <summary>招生智能助手可选择的招生任务。</summary>
public sealed record AssistantActionTaskOption(
    Guid Id,
    string Title,
    string Status);

/// <summary>招生智能助手可选择的供应商分配。</summary>
public sealed record AssistantActionAssignmentOption(
    Guid Id,
    string SupplierId,
    string Status);

/// <summary>智能助手动作表单字段。</summary>
public sealed record AssistantActionField(
    string Name,
    string Label,
    string InputType = "text",
    bool Required = true,
    string? Value = null);

/// <summary>招生智能助手动作计划。</summary>
public sealed record AssistantActionPlanResponse(
    string Kind,
    string Message,
    string ToolName,
    IReadOnlyList<AssistantActionTaskOption>? Tasks = null,
    IReadOnlyList<AssistantActionAssignmentOption>? Assignments = null,
    IReadOnlyList<AssistantActionField>? Fields = null,
    string? Endpoint = null,
    IReadOnlyDictionary<string, string?>? Body = null,
    string? Path = null,
    bool RequiresConfirmation = false,
    string? Summary = null);

/// <summary>请求 AI 预览一个招生任务的审核结论。</summary>
public sealed record OperationsTaskReviewRequest(
    Guid TaskId,
    string Focus = "risk_quality");
