/*
 * Immutable sealed records carrying agent-run requests (claim, heartbeat, complete, analyze),
 * their optional proposal and human-action payloads, and business agent route settings.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record AgentRunClaimRequest(string AgentType, string LeaseOwner, int LeaseSeconds = 60);

/// <summary>
/// An omitted AttemptToken takes the Guid default, which is Guid.Empty.
/// </summary>
public sealed record AgentRunHeartbeatRequest(string LeaseOwner, int LeaseSeconds = 60, Guid AttemptToken = default);

public sealed record AgentRunCompletionRequest(string LeaseOwner, string Status, string ResultJson, string? Failure = null, Guid AttemptToken = default, AgentRunProposal? Proposal = null, AgentHumanAction? HumanAction = null);

public sealed record AgentRunProposal(string ProposalType, string PayloadJson, string Status = "Proposed");

public sealed record AgentRunAnalyzeRequest(string LeaseOwner, Guid AttemptToken = default);

public sealed record AgentHumanAction(string ActionType, string PayloadJson, DateTimeOffset? ExpiresAt);

/// <summary>
/// A null ApiKey and a true ClearApiKey are separate inputs, so leaving the key out is not the same
/// request as clearing it.
/// </summary>
public sealed record BusinessAgentRouteConfigurationRequest(
    string Provider,
    string BaseUrl,
    string Model,
    string? ApiKey,
    int TimeoutSeconds = 45,
    bool ClearApiKey = false);
