namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 用户按计量单位的当前余额
/// </summary>
public class BillingBalances
{
}
