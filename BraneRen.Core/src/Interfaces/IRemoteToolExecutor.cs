using BraneRen.Core.Entities;

namespace BraneRen.Core.Interfaces;

/// <summary>
/// Bounded transport for URI-backed tool bindings.
/// Implementations receive only the declared capability and parameters.
/// </summary>
public interface IRemoteToolExecutor
{
    string BindingId { get; }
    /// <summary>
    /// Availability is checked per ToolSpec, while BindingId names the binding this executor
    /// serves.
    /// </summary>
    bool IsAvailable(ToolSpec spec);
    Task<ToolResult> ExecuteAsync(
        RemoteToolExecutionRequest request,
        CancellationToken cancellationToken = default);
}
