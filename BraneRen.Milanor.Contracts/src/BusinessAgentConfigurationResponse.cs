/*
 * Response records for an agent configuration; the outer record nests route settings and prompts,
 * and its revision defaults to zero.
 */
namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Only a flag says whether an API key is configured; no field holds the key itself.
/// </summary>
public sealed record BusinessAgentRouteConfigurationResponse(string Provider,
    string BaseUrl,
    string Model,
    int    TimeoutSeconds,
    bool   ApiKeyConfigured,
    bool   IsConfigured);

public sealed record BusinessAgentConfigurationResponse(BusinessAgentRouteConfigurationResponse Server,
    BusinessAgentPromptSetResponse                                                              Prompts,
    int                                                                                         Revision  = 0,
    DateTimeOffset?                                                                             UpdatedAt = null);
