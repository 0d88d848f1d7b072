namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 授权（许可证）表；Sessions/UserModules 经 LicenseKey 引用
/// </summary>
public class Authorizations
{
}
