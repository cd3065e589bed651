using System.Globalization;

namespace VelteTec.Mobile.Converters;

/// <summary>
/// A scheduled TimeOnly as HH:mm; no time gives an empty text.
/// </summary>
public sealed class TimeDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TimeOnly time ? time.ToString("HH:mm") : "";

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
