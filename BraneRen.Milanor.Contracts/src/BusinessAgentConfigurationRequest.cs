/*
 * Request record for an agent configuration; route settings are required, while prompts and
 * expected revision default to null.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record BusinessAgentConfigurationRequest(BusinessAgentRouteConfigurationRequest Server,
    BusinessAgentPromptSetRequest?                                                            Prompts         = null,
    int?                                                                                      ExpectedRevision = null);
