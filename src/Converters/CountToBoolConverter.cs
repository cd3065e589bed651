using System.Globalization;

namespace VelteTec.Mobile.Converters;

/// <summary>
/// True when the count is above zero (a null count is zero); the parameter "invert" turns it around.
/// </summary>
public sealed class CountToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        parameter as string == "invert" ? value is not > 0 : value is > 0;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
