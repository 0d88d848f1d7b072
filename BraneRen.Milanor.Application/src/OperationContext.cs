namespace BraneRen.Milanor.Application;

public sealed record OperationContext(string ActorId, string? RequestId = null, string? IdempotencyKey = null);

/// <summary>
/// The message is fixed. ActorId and Action carry the specifics.
/// </summary>
public sealed class ForbiddenOperationException(string actorId, MilanorAction action)
    : InvalidOperationException("当前账号没有这个操作的权限。")
{
    public string ActorId { get; } = actorId;
    public MilanorAction Action { get; } = action;
}

/// <summary>
/// Key is the idempotency key already being processed.
/// </summary>
public sealed class IdempotencyConflictException(string key)
    : InvalidOperationException("这个操作正在处理中，请稍候再试。")
{
    public string Key { get; } = key;
}

/// <summary>
/// The task changed since the caller read it; TaskId names it.
/// </summary>
public sealed class ConcurrencyConflictException(Guid taskId)
    : InvalidOperationException("任务已被其他操作更新，请刷新后再试。")
{
    public Guid TaskId { get; } = taskId;
}

/// <summary>
/// DisplayName is the normalized name another account already uses.
/// </summary>
public sealed class NicknameConflictException(string displayName)
    : InvalidOperationException("这个昵称已经被使用了。")
{
    public string DisplayName { get; } = displayName;
}
