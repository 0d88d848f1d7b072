namespace BraneRen.Milanor.Contracts;

/// <summary>新增用户请求。</summary>
/// <param name="ActorId">用户编号。</param>
/// <param name="Role">角色。</param>
/// <param name="Password">登录密码。</param>
public sealed record CreateActorRequest(string ActorId, string Role, string Password);

/// <summary>用户摘要返回。</summary>
/// <param name="Id">用户编号。</param>
/// <param name="Role">角色。</param>
/// <param name="IsActive">是否启用。</param>
/// <param name="CreatedAt">创建时间。</param>
/// <param name="PublishedTaskCount">发布任务数。</param>
/// <param name="ActiveTaskCount">进行中任务数。</param>
/// <param name="CompletedTaskCount">已完成任务数。</param>
/// <param name="OperationsAccess">运维入口开放状态。</param>
/// <param name="CreatedBy">创建者编号。</param>
/// <param name="DisplayName">显示编号。</param>
public sealed record ActorSummaryResponse(
    string Id,
    string Role,
    bool IsActive,
    DateTimeOffset CreatedAt,
    int PublishedTaskCount,
    int ActiveTaskCount,
    int CompletedTaskCount,
    bool OperationsAccess,
    string CreatedBy,
    string? DisplayName = null);

/// <summary>更新用户请求。</summary>
/// <param name="Role">角色。</param>
/// <param name="IsActive">是否启用。</param>
public sealed record UpdateActorRequest(string? Role = null, bool? IsActive = null);

/// <summary>重置用户密码请求。</summary>
/// <param name="Password">新密码。</param>
public sealed record ResetActorPasswordRequest(string Password);
