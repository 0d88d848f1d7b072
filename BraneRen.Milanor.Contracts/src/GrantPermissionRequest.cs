namespace BraneRen.Milanor.Contracts;

/// <summary>平台管理員授權／撤銷某功能權限。</summary>
public sealed record GrantPermissionRequest(string Permission, bool Granted);
