using System;

namespace BraneRen.Core.Attributes;

/// <summary>
/// 标记本地专属设置项，这些项不会通过 JWT 令牌分发下发。
/// Marks settings that are local-only; these items will never be distributed via JWT token.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public class LocalOnlyAttribute : Attribute
{
    /// <summary>
    /// Carries no data; being present on the target is the whole signal.
    /// </summary>
    public LocalOnlyAttribute() { }
}
