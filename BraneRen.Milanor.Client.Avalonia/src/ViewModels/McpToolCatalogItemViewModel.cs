/*
 * Turns one MCP catalog entry into fixed display text, all computed once in the constructor. The
 * group label comes from the first dot segment of the scope, the permission text from the
 * read-only hint, the notes from the delegation and confirmation flags, and the parameters from
 * the indented input schema. Afterwards only IsSelected changes, through UpdateSelection, which
 * the caller runs with the current plan's tool names.
 */
using System.Text.Json;
using BraneRen.Milanor.Mcp;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

/// <summary>
/// One row of the MCP tool catalog. The row is selected when the proposed connection grants it:
/// business tools by their own name in the selection, agent tools by the delegation switch.
/// </summary>
public sealed class McpToolCatalogItemViewModel : ObservableObject
{
    private const string ToolPrefix = "milanor_";
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly McpToolCatalogEntry _entry;
    private bool _isSelected;

    public McpToolCatalogItemViewModel(McpToolCatalogEntry entry)
    {
        _entry = entry ?? throw new ArgumentNullException(nameof(entry));
        Name = entry.Tool.Name;
        Description = entry.Tool.Description ?? string.Empty;
        Scope = entry.Scope;
        // A scope such as "tasks.read" shows "任务协作"; an unknown first segment shows the whole
        // scope.
        GroupLabel = Scope.Split('.')[0] switch
        {
            "tasks" => "任务协作",
            "account" => "账户",
            "wallet" => "钱包",
            "notifications" => "通知",
            "workspace" => "本机文件",
            "browser" => "浏览器",
            "operations" => "运营",
            "agent" => "本地 Agent",
            _ => Scope
        };
        PermissionText = (entry.Tool.Annotations?.ReadOnlyHint == true ? "只读" : "可修改数据") + " · " + Scope;
        // Delegation is checked first, so a tool needing both delegation and confirmation shows
        // only the delegation note.
        NotesText = entry.RequiresDelegation
            ? "需要在连接中允许委托桌面本地 Agent。"
            : entry.RequiresConfirmation ? "执行前须由你在共工桌面确认。" : "调用时按当前账号权限直接执行。";
        ParametersText = JsonSerializer.Serialize(entry.Tool.InputSchema, Indented);
    }

    public string Name { get; }
    public string Description { get; }
    public string Scope { get; }
    public string GroupLabel { get; }
    public string PermissionText { get; }
    public string NotesText { get; }
    public string ParametersText { get; }

    public bool IsSelected
    {
        get => _isSelected;
        private set
        {
            if (SetProperty(ref _isSelected, value))
            {
                // PlanStatusText is derived from IsSelected, so its change is raised only when the
                // selection really changes.
                OnPropertyChanged(nameof(PlanStatusText));
            }
        }
    }

    public string PlanStatusText => IsSelected ? "当前方案已选择" : "当前方案未选择";

    /// <summary>
    /// selectedToolNames holds business tool names without the MCP prefix.
    /// </summary>
    public void UpdateSelection(IReadOnlySet<string> selectedToolNames, bool canDelegate)
    {
        // A tool named "milanor_create_task" is selected when the set holds "create_task". A name
        // without the prefix is never selected, and delegation tools ignore the set entirely.
        IsSelected = _entry.RequiresDelegation
            ? canDelegate
            : Name.StartsWith(ToolPrefix, StringComparison.Ordinal) && selectedToolNames.Contains(Name[ToolPrefix.Length..]);
    }
}
