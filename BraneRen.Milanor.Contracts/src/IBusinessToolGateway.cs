using System.Text.Json;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Platform-owned gateway to Peiqi/Synetra business APIs. Product modules request backend
/// capabilities by product tool identity; platform services resolve paths, services, and
/// authorization policy from their own catalog.
/// </summary>
public interface IBusinessToolGateway
{
    IReadOnlyList<BusinessToolDefinition> Tools { get; }

    /// <summary>
    /// ExecuteTrackedAsync falls back to this method by default, so implementations that don't
    /// override it never call the identity recorder.
    /// </summary>
    Task<JsonElement> ExecuteAsync(
        string toolName,
        JsonElement arguments,
        string operationId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Executes a platform-proxied tool and records the desktop-minted device identity for
    /// that operation before the business request is attempted. The recorder is invoked at
    /// most once for an operation ID and only for authorized product tools.
    /// </summary>
    public Task<JsonElement> ExecuteTrackedAsync(
        string toolName,
        JsonElement arguments,
        string operationId,
        Func<DesktopOperationIdentity, CancellationToken, Task> recordIdentity,
        CancellationToken cancellationToken)
        => ExecuteAsync(toolName, arguments, operationId, cancellationToken);

    /// <summary>
    /// By default no receipt is available: implementations that don't override this return null for
    /// every identity and operation ID.
    /// </summary>
    public Task<DesktopOperationReceiptResponse?> ReadReceiptAsync(
        DesktopOperationIdentity identity,
        string operationId,
        CancellationToken cancellationToken) => Task.FromResult<DesktopOperationReceiptResponse?>(null);
}

/// <summary>
/// Thrown by an authorized platform capability when Peiqi rejects an operation with a
/// terminal business response, so the platform can preserve the semantic rejection from
/// an otherwise healthy transport.
/// </summary>
public sealed class BusinessToolRejectedException : Exception
{
    /// <summary>
    /// The cause is required, so the underlying error is always kept as InnerException.
    /// </summary>
    public BusinessToolRejectedException(string message, Exception cause) : base(message, cause)
    {
    }
}
