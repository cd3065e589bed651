/*
 * Builds in code the card template that HomePage uses for each work order, along with the resource
 * and binding helpers it relies on. Each card's tap gesture and buttons reach page-level commands
 * through the enclosing ContentPage's BindingContext and pass the item itself as the parameter.
 * The item's own fields drive text, color and visibility through converters looked up by key.
 * Resources are looked up on the page first, then on the application, so every key used here must
 * exist in one of them.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace VelteTec.Mobile.Pages;

public partial class HomePage
{
    private DataTemplate CreateWorkOrderItemTemplate()
    {
        // The factory lambda runs each time a card is built, so every item gets its own controls,
        // and the resource lookups happen at that point rather than when the template is created.
        return new DataTemplate(() =>
        {
            // Card
            var card = new Border
            {
                Style = (Style)FindResource("SurfaceCard"),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var tap = new TapGestureRecognizer();
            // A card's BindingContext is the work order, not the page, so commands are reached
            // through PageCommandBinding; the "." binding passes the whole item to the command.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, PageCommandBinding("OpenCommand"));
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            card.GestureRecognizers.Add(tap);

            var content = new VerticalStackLayout { Spacing = 12 };

            // The fixed 3-unit first column holds the status stripe and the star column takes the
            // remaining width.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(3)),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 12
            };

            var statusBar = new BoxView
            {
                WidthRequest = 3,
                VerticalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(statusBar, 0);
            // The whole item goes to StatusToColor, and the status label's TextColor uses the same
            // converter, so the stripe and the text stay in step.
            statusBar.SetBinding(BoxView.ColorProperty, new Binding(".", converter: FindConverter("StatusToColor")));
            header.Children.Add(statusBar);

            var details = new VerticalStackLayout { Spacing = 4 };
            Grid.SetColumn(details, 1);

            // Row 1: WO number + status
            var numberLabel = new Label();
            numberLabel.SetBinding(Label.TextProperty, new Binding("Number", converter: FindConverter("WorkOrderNumber")));
            numberLabel.Style = (Style)FindResource("MonoLabel");
            details.Children.Add(numberLabel);

            var statusLabel = new Label();
            statusLabel.SetBinding(Label.TextProperty, new Binding(".", converter: FindConverter("StatusToLabel")));
            statusLabel.FontFamily = "IBMPlexSans";
            statusLabel.FontSize = 16;
            statusLabel.FontAttributes = FontAttributes.Bold;
            statusLabel.SetBinding(Label.TextColorProperty, new Binding(".", converter: FindConverter("StatusToColor")));
            details.Children.Add(statusLabel);

            // Row 2: customer
            var customerLabel = new Label();
            customerLabel.SetBinding(Label.TextProperty, new Binding("CustomerName"));
            customerLabel.Style = (Style)FindResource("BodyLabel");
            details.Children.Add(customerLabel);

            // Row 3: time
            var timeLabel = new Label();
            timeLabel.SetBinding(Label.TextProperty, new Binding("ScheduledTime", converter: FindConverter("TimeDisplay")));
            timeLabel.Style = (Style)FindResource("MonoMutedLabel");
            // Visibility follows ScheduledTime through NullToBool, so the time row depends on
            // whether the item has a scheduled time.
            timeLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ScheduledTime", converter: FindConverter("NullToBool")));
            details.Children.Add(timeLabel);

            header.Children.Add(details);
            content.Children.Add(header);

            var actions = new HorizontalStackLayout { Spacing = 8 };

            // Navigate
            var navigateButton = new Button { Text = "Navegar" };
            navigateButton.Style = (Style)FindResource("CompactButton");
            navigateButton.SetBinding(Button.CommandProperty, PageCommandBinding("NavigateItemCommand"));
            navigateButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            // The Navigate button depends on LocationSummary through StringNotEmpty.
            navigateButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("LocationSummary", converter: FindConverter("StringNotEmpty")));
            actions.Children.Add(navigateButton);

            // WhatsApp
            var whatsAppButton = new Button { Text = "WhatsApp" };
            whatsAppButton.Style = (Style)FindResource("CompactButton");
            whatsAppButton.SetBinding(Button.CommandProperty, PageCommandBinding("WhatsAppItemCommand"));
            whatsAppButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            // WhatsApp and Ligar bind IsVisible directly to item flags, with no converter.
            whatsAppButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasWhatsApp"));
            actions.Children.Add(whatsAppButton);

            // Phone
            var callButton = new Button { Text = "Ligar" };
            callButton.Style = (Style)FindResource("CompactButton");
            callButton.SetBinding(Button.CommandProperty, PageCommandBinding("CallItemCommand"));
            callButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            callButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPhone"));
            actions.Children.Add(callButton);

            content.Children.Add(actions);
            card.Content = content;

            return card;
        });
    }

    /// <summary>
    /// If the page's Resources lack the key, the Application.Current indexer is used, and it throws
    /// for an unknown key. If there is no current application, the result is null. Callers cast the
    /// result, so a resource of the wrong type throws InvalidCastException.
    /// </summary>
    private object FindResource(string key) =>
        Resources.TryGetValue(key, out var value) ? value : Application.Current?.Resources[key];

    private IValueConverter FindConverter(string key) => (IValueConverter)FindResource(key);

    /// <summary>
    /// Finds the nearest ContentPage ancestor and reads the command from its BindingContext; for
    /// example, "OpenCommand" becomes the path "BindingContext.OpenCommand".
    /// </summary>
    private static Binding PageCommandBinding(string command) =>
        new Binding(
            $"BindingContext.{command}",
            source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage)));
}
