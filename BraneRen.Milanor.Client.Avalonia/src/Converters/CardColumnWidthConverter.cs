using System.Globalization;
using Avalonia.Data.Converters;

namespace BraneRen.Milanor.Client.Avalonia.Converters;

/// <summary>
/// Turns the width of a card list into the width of one card: two columns once there is room for
/// two cards of at least 360, else one column. A width not yet measured gives NaN (auto).
/// </summary>
public sealed class CardColumnWidthConverter : IValueConverter
{
    private const double MinimumCardWidth = 360;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not double width || width <= 0 || double.IsNaN(width))
        {
            return double.NaN;
        }

        var columns = width >= 2 * MinimumCardWidth ? 2 : 1;
        return Math.Floor(width / columns);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
