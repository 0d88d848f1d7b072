using System.Threading.Tasks;
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Mcp;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed class McpConnectionViewModel
{
    private readonly LocalGrantInfo grant;
    private readonly string[] protocolToolNames;

    public McpConnectionViewModel(LocalGrantInfo grant, Func<string, Task> revoke)
    {
        this.grant = grant;
        // Granted names get the "milanor_" prefix to match protocol tool names, and the catalog
        // built with no business tools adds the built-in tools for this delegation setting. The
        // ordinal sort keeps the order culture-independent.
        protocolToolNames = grant.ToolNames
            .Select(static name => "milanor_" + name)
            .Concat(McpToolCatalog.Create(Array.Empty<BraneRen.Milanor.Contracts.BusinessToolDefinition>(), grant.CanDelegate).Select(static item => item.Tool.Name))
            .Order(StringComparer.Ordinal)
            .ToArray();
        RevokeCommand = new AsyncRelayCommand(() => revoke(this.grant.Id), () => !this.grant.Revoked && this.grant.ExpiresAt > DateTimeOffset.UtcNow);
    }

    public string Id => grant.Id;
    public string ClientName => grant.ClientName;
    public bool IsActive => !grant.Revoked && grant.ExpiresAt > DateTimeOffset.UtcNow;
    /// <summary>
    /// A revoked grant reads as revoked even after it has expired.
    /// </summary>
    public string StateLabel => grant.Revoked ? "已撤销" : IsActive ? "授权有效" : "已过期";
    public string ExpiryLabel => $"有效至 {grant.ExpiresAt.ToLocalTime():MM-dd HH:mm}";
    public string PermissionLabel => $"{protocolToolNames.Length} 项工具{(grant.CanDelegate ? " · 可委托本地 Agent" : string.Empty)}";
    public string GrantedToolsText => string.Join(Environment.NewLine, protocolToolNames);
    public AsyncRelayCommand RevokeCommand { get; }
}
