using System.Globalization;
using Avalonia.Data.Converters;

namespace BraneRen.Milanor.Client.Avalonia.Converters;

/// <summary>
/// Shows the claim, reward and reward-stage policy codes the publish form offers as readable
/// labels. An unknown code is shown unchanged.
/// </summary>
public sealed class PolicyLabelConverter : IValueConverter
{
    private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        ["FirstCome"] = "先到先得",
        ["Apply"] = "报名后由需求方批准",
        ["Contest"] = "比稿定标",
        ["None"] = "无奖励",
        ["Fixed"] = "固定奖励",
        ["PerPerson"] = "按人计酬",
        ["PerUnit"] = "按件计价",
        ["Staged"] = "分阶段奖励",
        ["DeliveryAccepted"] = "交付验收后",
        ["Manual"] = "需求方手动触发",
        ["auto"] = "自动发放",
        ["manual"] = "手动发放",
        ["fixed"] = "固定金额",
        ["percent"] = "按比例"
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string code && Labels.TryGetValue(code, out var label) ? label : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
