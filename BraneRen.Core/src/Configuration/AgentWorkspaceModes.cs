namespace BraneRen.Core.Configuration;

/// <summary>
/// Stored values of <see cref="ClientConfig.AgentWorkspaceMode"/>.
/// </summary>
public static class AgentWorkspaceModes
{
    /// <summary>
    /// The value <see cref="AgentWorkspaceModeJsonConverter"/> gives a missing or invalid mode.
    /// </summary>
    public const string Chat = "auto";
}
