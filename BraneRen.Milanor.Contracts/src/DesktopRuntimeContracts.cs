/*
 * Immutable request and response records for desktop operation receipts, delivery artifact uploads
 * and business tool definitions, carrying data only, with record value equality.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record DesktopOperationIdentity(string Operation, string RequestHash);

/// <summary>
/// The expected operation and request hash default to null, so a receipt request can carry just the
/// operation id.
/// </summary>
public sealed record DesktopOperationReceiptRequest(
    string OperationId,
    bool IsArtifactUpload = false,
    string? ExpectedOperation = null,
    string? ExpectedRequestHash = null);

public sealed record DesktopOperationReceiptResponse(
    string Operation,
    DateTimeOffset CompletedAt,
    Guid? TaskId,
    int? Revision,
    string? TaskStatus,
    string? ArtifactId,
    string? RequestHash = null);

/// <summary>
/// The content is sent as a base64 string, and its type defaults to application/octet-stream.
/// </summary>
public sealed record UploadDeliveryArtifactRequest(
    Guid AssignmentId,
    string Name,
    string ContentBase64,
    string ContentType = "application/octet-stream");

public sealed record DeliveryArtifactUploadResponse(
    string Id,
    string Name,
    string Uri,
    string Sha256,
    long Size,
    string ContentType);

public sealed record BusinessToolDefinition(
    string Name,
    string Description,
    System.Text.Json.JsonElement InputSchema,
    string Scope,
    bool IsReadOnly = false,
    bool RequiresConfirmation = false);
