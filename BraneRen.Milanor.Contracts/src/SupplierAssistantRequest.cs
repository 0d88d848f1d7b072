/*
 * Carries one supplier message to the assistant; InferenceRoute defaults to "server", ConfirmClaim
 * to false, and all other optional members to null.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record SupplierAssistantRequest(
    string Message,
    string? SessionId = null,
    string? InferenceRoute = "server",
    IReadOnlyList<ConversationTurn>? History = null,
    Guid? SelectedTaskId = null,
    bool ConfirmClaim = false,
    string? ConversationId = null,
    string? Cursor = null,
    SupplierSearchCriteria? ContinuationCriteria = null);
