using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

/// <summary>
/// The business agent's model route and prompts as stored. ProtectedApiKey holds the key only as
/// IBusinessAgentSecretProtector.Protect returned it; null means no key is configured.
/// </summary>
public sealed record BusinessAgentConfiguration(
    string Provider,
    string BaseUrl,
    string Model,
    int TimeoutSeconds,
    string? ProtectedApiKey,
    BusinessAgentPromptSet Prompts)
{
    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(Model);
}

public sealed record BusinessAgentConfigurationSnapshot(
    BusinessAgentConfiguration Configuration,
    int Revision,
    DateTimeOffset? UpdatedAt,
    string? UpdatedBy);

/// <summary>A business agent configuration, prompt or template value was refused.</summary>
public sealed class BusinessAgentConfigurationException(string message) : DomainValidationException(message);
