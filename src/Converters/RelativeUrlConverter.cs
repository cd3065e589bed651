using System.Globalization;

namespace VelteTec.Mobile.Converters;

/// <summary>
/// An image url as an ImageSource: a file on the device (a photo still in the queue) is read from
/// disk, an API path ("/files/{id}") is fetched through ApiClient with the session's token.
/// </summary>
public sealed class RelativeUrlConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string url || string.IsNullOrWhiteSpace(url))
            return null;
        if (File.Exists(url))
            return ImageSource.FromFile(url);
        var api = IPlatformApplication.Current?.Services.GetService(typeof(Services.ApiClient)) as Services.ApiClient;
        return api is null ? null : ImageSource.FromStream(async token => new MemoryStream(await api.GetBytesAsync(url, token)));
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
