/*
 * Builds the work-order execution page in code: a scrolling column of order, context and record
 * cards above a footer with the completion button. Every view takes its text, visibility and
 * commands from bindings on the page's binding context, while styles, colors and converters are
 * fetched from resources as the tree is built.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using VelteTec.Mobile.Models;

namespace VelteTec.Mobile.Pages;

public partial class ExecutePage : ContentPage
{
    private T FindResource<T>(string key)
    {
        // Page resources win over application resources; a key found in neither returns default,
        // so styles and converters end up null.
        if (Resources.TryGetValue(key, out var value)
            || (Application.Current?.Resources.TryGetValue(key, out value) ?? false))
        {
            return (T)value;
        }

        return default;
    }

    private void InitializeComponent()
    {
        SetBinding(TitleProperty, new Binding("Title"));

        var busyIndicator = new ActivityIndicator
        {
            Color = FindResource<Color>("Accent"),
            HeightRequest = 36
        };
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("Busy"));
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("Busy"));

        var errorLabel = new Label { Style = FindResource<Style>("ErrorLabel") };
        errorLabel.SetBinding(Label.TextProperty, new Binding("Error"));
        errorLabel.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Error", converter: FindResource<IValueConverter>("StringNotEmpty")));

        var hintLabel = new Label { Style = FindResource<Style>("MutedLabel") };
        hintLabel.SetBinding(Label.TextProperty, new Binding("ActionHint"));
        hintLabel.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("ActionHint", converter: FindResource<IValueConverter>("StringNotEmpty")));

        var statusBar = new BoxView
        {
            WidthRequest = 3,
            VerticalOptions = LayoutOptions.Fill
        };
        Grid.SetColumn(statusBar, 0);
        statusBar.SetBinding(BoxView.ColorProperty,
            new Binding("Order", converter: FindResource<IValueConverter>("StatusToColor")));

        var numberLabel = new Label
        {
            Style = FindResource<Style>("MonoLabel"),
            FontSize = 22
        };
        numberLabel.SetBinding(Label.TextProperty,
            new Binding("Order.Number", converter: FindResource<IValueConverter>("WorkOrderNumber")));

        var statusLabel = new Label
        {
            FontFamily = "IBMPlexSans",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold
        };
        statusLabel.SetBinding(Label.TextProperty,
            new Binding("Order", converter: FindResource<IValueConverter>("StatusToLabel")));
        statusLabel.SetBinding(Label.TextColorProperty,
            new Binding("Order", converter: FindResource<IValueConverter>("StatusToColor")));

        var customerLabel = new Label { Style = FindResource<Style>("BodyLabel") };
        customerLabel.SetBinding(Label.TextProperty, new Binding("Order.CustomerName"));

        var orderDetails = new VerticalStackLayout
        {
            Spacing = 4,
            Children = { numberLabel, statusLabel, customerLabel }
        };
        Grid.SetColumn(orderDetails, 1);

        var orderGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(3)),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12,
            Children = { statusBar, orderDetails }
        };

        var orderCard = new Border
        {
            Style = FindResource<Style>("SurfaceCard"),
            Content = orderGrid
        };
        orderCard.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Order", converter: FindResource<IValueConverter>("NullToBool")));

        var navigateButton = new Button
        {
            Text = "Navegar",
            Style = FindResource<Style>("SecondaryButton")
        };
        navigateButton.SetBinding(Button.CommandProperty, new Binding("NavigateCommand"));

        var whatsAppButton = new Button
        {
            Text = "WhatsApp",
            Style = FindResource<Style>("SecondaryButton")
        };
        whatsAppButton.SetBinding(Button.CommandProperty, new Binding("WhatsAppCommand"));
        whatsAppButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanWhatsApp"));

        var callButton = new Button
        {
            Text = "Ligação",
            Style = FindResource<Style>("SecondaryButton")
        };
        callButton.SetBinding(Button.CommandProperty, new Binding("CallCommand"));
        callButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanCall"));

        var expensesButton = new Button
        {
            Text = "Despesas",
            Style = FindResource<Style>("SecondaryButton")
        };
        expensesButton.SetBinding(Button.CommandProperty, new Binding("OpenExpenseCommand"));

        var actions = new VerticalStackLayout
        {
            Spacing = 12,
            Children = { navigateButton, whatsAppButton, callButton, expensesButton }
        };
        actions.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Order", converter: FindResource<IValueConverter>("NullToBool")));

        var enRouteButton = new Button { Text = "A caminho", Style = FindResource<Style>("PrimaryButton") };
        enRouteButton.SetBinding(Button.CommandProperty, new Binding("EnRouteCommand"));
        enRouteButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanEnRoute"));

        var startButton = new Button { Text = "Iniciar", Style = FindResource<Style>("PrimaryButton") };
        startButton.SetBinding(Button.CommandProperty, new Binding("StartCommand"));
        startButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanStart"));

        // "Onde, quem e quando": each line with a copy button that hands its text to CopyCommand.
        var contextToggle = new Button { Style = FindResource<Style>("TextButton") };
        contextToggle.SetBinding(Button.TextProperty, new Binding("ContextToggleLabel"));
        contextToggle.SetBinding(Button.CommandProperty, new Binding("ToggleContextCommand"));

        var contextPanel = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                ContextLine("Order.LocationSummary", "Order.LocationSummary"),
                ContextLine("Order.TechnicianName", "Order.TechnicianName"),
                ContextLine("WhenText", "HasSchedule")
            }
        };
        contextPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ContextExpanded"));

        var contextCard = new Border
        {
            Style = FindResource<Style>("SurfaceCard"),
            Content = new VerticalStackLayout { Spacing = 8, Children = { contextToggle, contextPanel } }
        };
        contextCard.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Order", converter: FindResource<IValueConverter>("NullToBool")));

        var photosTitle = new Label
        {
            Text = "Fotos",
            Style = FindResource<Style>("SectionLabel")
        };

        var photoList = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            HeightRequest = 112,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal) { ItemSpacing = 8 },
            ItemTemplate = new DataTemplate(LoadPhotoTemplate)
        };
        photoList.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Order.Photos"));
        photoList.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Order.Photos.Count", converter: FindResource<IValueConverter>("CountToBool")));

        var noPhotosLabel = new Label
        {
            Text = "Nenhuma foto registrada.",
            Style = FindResource<Style>("MutedLabel")
        };
        noPhotosLabel.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Order.Photos.Count", converter: FindResource<IValueConverter>("CountToBool"), converterParameter: "invert"));

        var addPhotoButton = new Button
        {
            Text = "Adicionar foto",
            Style = FindResource<Style>("SecondaryButton")
        };
        addPhotoButton.SetBinding(Button.CommandProperty, new Binding("AddPhotoCommand"));

        var photosCard = new Border
        {
            Style = FindResource<Style>("SurfaceCard"),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { photosTitle, photoList, noPhotosLabel, addPhotoButton }
            }
        };

        var observationsTitle = new Label
        {
            Text = "Observações",
            Style = FindResource<Style>("SectionLabel")
        };

        var observationList = new VerticalStackLayout();
        observationList.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Order.Observations"));
        BindableLayout.SetItemTemplate(observationList, new DataTemplate(LoadObservationTemplate));

        var observationEditor = new Editor
        {
            Style = FindResource<Style>("EditorField"),
            Placeholder = "O que aconteceu no atendimento?"
        };
        observationEditor.SetBinding(Editor.TextProperty, new Binding("ObservationText"));

        var addObservationButton = new Button
        {
            Text = "Adicionar observação",
            Style = FindResource<Style>("SecondaryButton")
        };
        addObservationButton.SetBinding(Button.CommandProperty, new Binding("AddObservationCommand"));

        var observationsCard = new Border
        {
            Style = FindResource<Style>("SurfaceCard"),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { observationsTitle, observationList, observationEditor, addObservationButton }
            }
        };

        var signatureTitle = new Label
        {
            Text = "Assinatura",
            Style = FindResource<Style>("SectionLabel")
        };

        var signatureImage = new Image { Aspect = Aspect.AspectFit };
        signatureImage.SetBinding(Image.SourceProperty,
            new Binding("Order.Signature.Url", converter: FindResource<IValueConverter>("RelativeUrl")));

        var signatureFrame = new Border
        {
            Stroke = FindResource<Color>("Line"),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            HeightRequest = 120,
            Content = signatureImage
        };

        var signerLabel = new Label { Style = FindResource<Style>("BodyLabel") };
        signerLabel.SetBinding(Label.TextProperty, new Binding("Order.Signature.SignerName"));

        var signedAtLabel = new Label { Style = FindResource<Style>("MonoMutedLabel") };
        signedAtLabel.SetBinding(Label.TextProperty,
            new Binding("Order.Signature.CreatedAt", stringFormat: "{0:dd/MM/yyyy HH:mm}"));

        var signedPanel = new VerticalStackLayout
        {
            Spacing = 8,
            Children = { signatureFrame, signerLabel, signedAtLabel }
        };
        signedPanel.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Order.Signature", converter: FindResource<IValueConverter>("NullToBool")));

        var noSignatureLabel = new Label
        {
            Text = "Nenhuma assinatura registrada.",
            Style = FindResource<Style>("MutedLabel")
        };

        var signerEntry = new Entry
        {
            Style = FindResource<Style>("EntryField"),
            Placeholder = "Nome do assinante"
        };
        signerEntry.SetBinding(Entry.TextProperty, new Binding("SignerName"));

        var addSignatureButton = new Button
        {
            Text = "Coletar assinatura",
            Style = FindResource<Style>("SecondaryButton")
        };
        addSignatureButton.SetBinding(Button.CommandProperty, new Binding("AddSignatureCommand"));

        var unsignedPanel = new VerticalStackLayout
        {
            Spacing = 12,
            Children = { noSignatureLabel, signerEntry, addSignatureButton }
        };
        unsignedPanel.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Order.Signature", converter: FindResource<IValueConverter>("NullToBool"), converterParameter: "invert"));

        var signatureCard = new Border
        {
            Style = FindResource<Style>("SurfaceCard"),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { signatureTitle, signedPanel, unsignedPanel }
            }
        };

        var recordSection = new VerticalStackLayout
        {
            Spacing = 16,
            Children = { photosCard, observationsCard, signatureCard }
        };
        recordSection.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanRecord"));

        var scroll = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 8, 16, 96),
                Spacing = 16,
                Children = { busyIndicator, errorLabel, hintLabel, orderCard, enRouteButton, startButton, contextCard, actions, recordSection }
            }
        };
        Grid.SetRow(scroll, 0);

        var footerLine = new BoxView
        {
            HeightRequest = 1,
            Color = FindResource<Color>("Line")
        };

        var completeButton = new Button
        {
            Text = "Finalizar OS",
            Style = FindResource<Style>("PrimaryButton")
        };
        completeButton.SetBinding(Button.CommandProperty, new Binding("CompleteCommand"));
        completeButton.SetBinding(VisualElement.IsEnabledProperty,
            new Binding("Order", converter: FindResource<IValueConverter>("HasMinimumEvidence")));

        var completeBar = new Border
        {
            BackgroundColor = FindResource<Color>("Canvas"),
            Padding = new Thickness(16, 12, 16, 16),
            Content = completeButton
        };

        var footer = new VerticalStackLayout
        {
            Spacing = 0,
            Children = { footerLine, completeBar }
        };
        Grid.SetRow(footer, 1);
        footer.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanComplete"));

        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            Children = { scroll, footer }
        };
    }

    /// <summary>
    /// One context line: its text and a copy button, shown while the text (or the flag) is there.
    /// </summary>
    private View ContextLine(string textPath, string visiblePath)
    {
        var text = new Label { Style = FindResource<Style>("BodyLabel"), VerticalOptions = LayoutOptions.Center };
        text.SetBinding(Label.TextProperty, new Binding(textPath));

        var copy = new ImageButton { Style = FindResource<Style>("CopyButton") };
        copy.SetBinding(ImageButton.CommandProperty, new Binding("CopyCommand"));
        // The copy command receives the same bound text as its parameter.
        copy.SetBinding(ImageButton.CommandParameterProperty, new Binding(textPath));
        Grid.SetColumn(copy, 1);

        var line = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Children = { text, copy }
        };
        // Matching paths mean the text decides visibility through StringNotEmpty; otherwise
        // visiblePath is bound as a ready boolean flag, as HasSchedule is for WhenText.
        line.SetBinding(VisualElement.IsVisibleProperty, visiblePath == textPath
            ? new Binding(textPath, converter: FindResource<IValueConverter>("StringNotEmpty"))
            : new Binding(visiblePath));
        return line;
    }
}
