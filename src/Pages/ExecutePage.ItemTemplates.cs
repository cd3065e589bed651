/*
 * Builds the execution page's observation and photo item views in code instead of XAML. It binds
 * labels and an image to item properties and looks up styles and converters by key through
 * FindResource. Each Load call returns a new view tree.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using VelteTec.Mobile.Models;

namespace VelteTec.Mobile.Pages;

/// <summary>
/// Tela de Execução de OS.
/// </summary>
public partial class ExecutePage : ContentPage
{
    private object LoadObservationTemplate()
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 4,
            Padding = new Thickness(0, 0, 0, 12),
        };
        var created = new Label { Style = (Style)FindResource("MonoMutedLabel") };
        // The format shows day/month/year followed by 24-hour hours and minutes.
        created.SetBinding(Label.TextProperty,
            new Binding(nameof(ObservationItem.CreatedAt),
                stringFormat: "{0:dd/MM/yyyy HH:mm}"));
        stack.Children.Add(created);

        var text = new Label { Style = (Style)FindResource("BodyLabel") };
        text.SetBinding(Label.TextProperty,
            new Binding(nameof(ObservationItem.Text)));
        stack.Children.Add(text);

        var author = new Label { Style = (Style)FindResource("MutedLabel"), FontSize = 14 };
        author.SetBinding(Label.TextProperty,
            new Binding(nameof(ObservationItem.UserName)));
        // The StringNotEmpty converter hides the author line when UserName has no text.
        author.SetBinding(IsVisibleProperty,
            new Binding(nameof(ObservationItem.UserName),
                converter: (IValueConverter)FindResource("StringNotEmpty")));
        stack.Children.Add(author);

        return stack;
    }

    /// <summary>
    /// A photo thumbnail; RelativeUrl loads it from the API or, while queued, from the device.
    /// </summary>
    private object LoadPhotoTemplate()
    {
        // The image is a fixed 112-by-112 square, and AspectFill crops the photo to fill it.
        var image = new Image { Aspect = Aspect.AspectFill, WidthRequest = 112, HeightRequest = 112 };
        image.SetBinding(Image.SourceProperty,
            new Binding(nameof(PhotoItem.Url), converter: (IValueConverter)FindResource("RelativeUrl")));
        return image;
    }

    /// <summary>
    /// Page-level resources are checked before application-wide ones, so a page key overrides an
    /// app key. Returns null when neither has the key.
    /// </summary>
    private object? FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue))
            return appValue;
        return null;
    }
}
