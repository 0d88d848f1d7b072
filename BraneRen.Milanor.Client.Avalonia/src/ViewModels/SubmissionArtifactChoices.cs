/*
 * Wraps delivery submission and artifact responses as selectable items for the view, turning their
 * fields into display text. Artifact text depends on three cases: a managed file, an external link
 * that is present, or a missing link. Only the first two cases allow the item to be opened.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

/// <summary>
/// 交付提交选择项；包装器朝向视图，领域记录保持纯净。
/// </summary>
public sealed record SubmissionChoice(DeliverySubmissionResponse Value)
{
    /// <summary>选择控件的主文字；只读取领域记录中的提交次序。</summary>
    public string Title => $"第 {Value.Number} 次提交";

    /// <summary>提交时间与提交者的展示文字。</summary>
    public string Meta => $"{Display.Date(Value.SubmittedAt)} · {Display.Actor(Value.SubmittedBy)}";
}

/// <summary>
/// 附件选择项。区分平台文件与外部链接；外部链接只暴露已有 Uri。
/// </summary>
public sealed record ArtifactChoice(
    DeliveryArtifactResponse Value,
    bool IsManagedFile,
    Uri? ExternalLink)
{
    /// <summary>无名称时以类型维持可区分项。</summary>
    public string Name => Value.Name ?? Value.Kind;

    /// <summary>动作按钮的文字；外部与不可用链接不会变成下载。</summary>
    public string ActionLabel => IsManagedFile ? "下载附件" : ActionText;

    /// <summary>平台文件或存在外部链接时才可执行动作。</summary>
    public bool CanOpen => IsManagedFile || ExternalLink is not null;

    /// <summary>描述所选项对应动作的文字。</summary>
    public string ActionText => IsManagedFile
        ? "下载所选文件"
        : ExternalLink is null
            ? "链接不可用"
            : "在浏览器打开外部链接";

    /// <summary>
    /// 区分平台数据与外部链接的显示名称。
    /// </summary>
    public string DisplayName => IsManagedFile
        ? Name
        : ExternalLink is null
            ? $"{Name}（链接不可用）"
            : $"{Name}（外部链接 · {ExternalLink.IdnHost}）";

    /// <summary>
    /// Any control that renders items with ToString shows the name for the item's case. For
    /// external links, IdnHost gives the host in Unicode form rather than punycode.
    /// </summary>
    public override string ToString() => DisplayName;
}
