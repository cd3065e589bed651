/*
 * Helpers that build the code-only screens. Styles, converters and colours are looked up by key in
 * Application.Current's resources, and controls bind by path to the page's BindingContext. Screen
 * wraps the pieces in a padded, scrolling stack. List and OrderCard create one card per item and
 * send taps back to a command on the page's view model.
 */
namespace VelteTec.Mobile.Pages;

/// <summary>
/// Pieces the code-built screens share: application styles and converters, the busy and error
/// rows, and lists whose items call a command of the page's view model.
/// </summary>
internal static class PageParts
{
    public static Style Style(string key) => (Style)Application.Current!.Resources[key];

    public static IValueConverter Converter(string key) => (IValueConverter)Application.Current!.Resources[key];

    public static Label Label(string style, string path, IValueConverter? converter = null, string? format = null)
    {
        var label = new Label { Style = Style(style) };
        label.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, new Binding(path, converter: converter, stringFormat: format));
        return label;
    }

    public static Button Button(string text, string style, string command)
    {
        var button = new Button { Text = text, Style = Style(style) };
        button.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, command);
        return button;
    }

    /// <summary>
    /// Returns the same view, so visibility can be chained onto a constructor call.
    /// </summary>
    public static T VisibleWhen<T>(this T view, string path, IValueConverter? converter = null) where T : View
    {
        view.SetBinding(VisualElement.IsVisibleProperty, new Binding(path, converter: converter));
        return view;
    }

    public static ActivityIndicator Busy()
    {
        var busy = new ActivityIndicator { Color = (Color)Application.Current!.Resources["Accent"], HeightRequest = 36 };
        busy.SetBinding(ActivityIndicator.IsRunningProperty, "Busy");
        // The indicator spins and is visible only while Busy is true, so it takes no space when
        // idle.
        return busy.VisibleWhen("Busy");
    }

    /// <summary>
    /// Shown only while Error is non-blank, so an empty message leaves no gap.
    /// </summary>
    public static Label Error() => Label("ErrorLabel", "Error").VisibleWhen("Error", Converter("StringNotEmpty"));

    public static VerticalStackLayout List(string itemsPath, Func<View> template)
    {
        var list = new VerticalStackLayout { Spacing = 12 };
        list.SetBinding(BindableLayout.ItemsSourceProperty, itemsPath);
        // The template builds a new view for each item, and that view's binding context is the
        // item itself.
        BindableLayout.SetItemTemplate(list, new DataTemplate(template));
        return list;
    }

    /// <summary>
    /// An order card (History, Agenda); a tap passes the item to the page's command.
    /// </summary>
    public static View OrderCard(string command)
    {
        var tap = new TapGestureRecognizer();
        // A card's own BindingContext is its item, so the command is found by walking up to the
        // enclosing ContentPage and reading that page's BindingContext.
        tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding($"BindingContext.{command}",
            source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
        // The dot path passes the whole item as the command parameter.
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
        // Status text and colour both bind to the whole item, because the converters read Status
        // and, for colour, Priority from it.
        var status = Label("BodyLabel", ".", Converter("StatusToLabel"));
        status.FontAttributes = FontAttributes.Bold;
        status.SetBinding(Microsoft.Maui.Controls.Label.TextColorProperty, new Binding(".", converter: Converter("StatusToColor")));
        return new Border
        {
            Style = Style("SurfaceCard"),
            GestureRecognizers = { tap },
            Content = new VerticalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    Label("MonoLabel", "Number", Converter("WorkOrderNumber")),
                    status,
                    Label("BodyLabel", "CustomerName"),
                    Label("MonoMutedLabel", "ScheduledDate", format: "{0:dd/MM/yyyy}"),
                    Label("MonoMutedLabel", "ScheduledTime", Converter("TimeDisplay")).VisibleWhen("ScheduledTime", Converter("NullToBool"))
                }
            }
        };
    }

    public static View Screen(params View[] children)
    {
        var root = new VerticalStackLayout { Padding = new Thickness(16, 8, 16, 24), Spacing = 16 };
        foreach (var child in children)
            root.Children.Add(child);
        return new ScrollView { Content = root };
    }
}
