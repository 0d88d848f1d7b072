/*
 * Turns a core execution request into one unary gRPC call and turns the reply back into a
 * ToolResult, so failures come back as error results rather than exceptions; only a null request
 * throws.
 */
using System.Text.Json;
using BraneRen.Core.Interfaces;
using BraneRen.Daemon.Grpc;

namespace BraneRen.Daemon.Contracts.RemoteTool;

public sealed partial class GrpcRemoteToolExecutor
{
    public async Task<ToolResult> ExecuteAsync(RemoteToolExecutionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked before any network call; a disposed executor or a spec for another binding
        // yields NotFound.
        if (!IsAvailable(request.Spec)) return ToolResult.Error("Remote gRPC binding is unavailable", ToolErrorKind.NotFound);
        try
        {
            // Schemas left unset are replaced with a minimal object schema, so the serialized spec
            // always carries both.
            var spec = request.Spec with
            {
                InputSchema = NormalizeSchema(request.Spec.InputSchema),
                OutputSchema = NormalizeSchema(request.Spec.OutputSchema)
            };
            var response = await _client.ExecuteAsync(
            new RemoteToolExecuteRequest
            {
                CallId = request.CallId ?? string.Empty,
                TenantId = request.TenantId ?? string.Empty,
                OwnerId = request.OwnerId ?? string.Empty,
                WorkspaceId = request.WorkspaceId ?? string.Empty,
                WorkingDirectory = request.WorkingDirectory ?? string.Empty,
                BindingId = BindingId,
                ToolName = spec.Name,
                ContractVersion = spec.ContractVersion,
                SpecJson = JsonSerializer.Serialize(spec),
                ArgumentsJson = JsonSerializer.Serialize(request.Parameters)
            }, cancellationToken: cancellationToken).ResponseAsync.ConfigureAwait(false);
            // A result JSON that parses wins; blank JSON or JSON that deserializes to null falls
            // through to the error fields.
            if (!string.IsNullOrWhiteSpace(response.ResultJson))
            {
                var result = JsonSerializer.Deserialize<ToolResult>(response.ResultJson);
                if (result != null) return result;
            }
            var message = string.IsNullOrWhiteSpace(response.ErrorMessage) ? "Remote gRPC executor returned an empty result" : response.ErrorMessage;
            // Unknown or empty codes map to ExecutionFailed; for example "cancelled" becomes a Protocol
            // error, not a cancelled result.
            var kind = response.ErrorCode switch { "permission_denied" => ToolErrorKind.PermissionDenied, "unavailable" => ToolErrorKind.NotFound, "cancelled" => ToolErrorKind.Protocol, _ => ToolErrorKind.ExecutionFailed };
            return ToolResult.Error(message, kind);
        }
        catch (OperationCanceledException)
        {
            // Cancellation that surfaces as OperationCanceledException is reported as a cancelled
            // result rather than an error.
            return ToolResult.CancelledResult("Remote gRPC tool execution cancelled");
        }
        catch (global::Grpc.Core.RpcException ex)
        {
            // Keeps the status detail in the message; only PermissionDenied keeps its own kind,
            // and every other status code becomes Transport.
            return ToolResult.Error($"Remote gRPC executor failed: {ex.Status.Detail}", ex.StatusCode == global::Grpc.Core.StatusCode.PermissionDenied ? ToolErrorKind.PermissionDenied : ToolErrorKind.Transport);
        }
    }
    private static JsonElement NormalizeSchema(JsonElement schema)
        => schema.ValueKind == JsonValueKind.Undefined ? JsonSerializer.SerializeToElement(new { type = "object" }) : schema;
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _channel.Dispose();
    }
}
