using System.Globalization;

namespace VelteTec.Mobile.Converters;

/// <summary>
/// True when the value is not null; the parameter "invert" turns it around.
/// </summary>
public sealed class NullToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        parameter as string == "invert" ? value is null : value is not null;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
