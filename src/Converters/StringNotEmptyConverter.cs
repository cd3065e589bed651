using System.Globalization;

namespace VelteTec.Mobile.Converters;

/// <summary>
/// True when the value is a non-blank string.
/// </summary>
public sealed class StringNotEmptyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        !string.IsNullOrWhiteSpace(value as string);

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
