namespace BraneRen.Core.Accounts;

/// <summary>
/// 当前账户资料的不可变值对象。
/// </summary>
/// <param name="UserId">账户标识。</param>
/// <param name="DisplayName">显示名。</param>
/// <param name="AvatarUrl">头像地址；为空表示使用默认头像。</param>
/// <param name="Revision">单调递增的资料版本。</param>
/// <param name="IsInitialized">是否已经完成账户初始化。</param>
public sealed record AccountProfileData(
    string UserId,
    string DisplayName,
    string? AvatarUrl,
    long Revision,
    bool IsInitialized);
