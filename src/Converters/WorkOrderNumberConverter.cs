using System.Globalization;

namespace VelteTec.Mobile.Converters;

/// <summary>
/// 1042 as "OS #1042", the way the detail screen titles an order.
/// </summary>
public sealed class WorkOrderNumberConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int number ? $"OS #{number}" : "";

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
