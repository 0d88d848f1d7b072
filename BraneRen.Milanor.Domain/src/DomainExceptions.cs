namespace BraneRen.Milanor.Domain;

/// <summary>A domain rule refused the input.</summary>
public class DomainValidationException(string message) : Exception(message);

/// <summary>The task's status does not allow the requested action.</summary>
public sealed class InvalidTaskTransitionException(MilanorTaskStatus current, string action, MilanorTaskStatus[] allowed)
    : DomainValidationException($"任务当前状态为 {current}，不能执行 {action}；允许的状态：{string.Join(", ", allowed)}。")
{
    public MilanorTaskStatus Current { get; } = current;
    public string Action { get; } = action;
    public IReadOnlyList<MilanorTaskStatus> Allowed { get; } = allowed;
}
