/*
 * Builds the home screen in code, binding toolbar, sync status, in-progress card, messages and the
 * paged Today list to the binding context.
 */
namespace VelteTec.Mobile.Pages;

public partial class HomePage : ContentPage
{
    public HomePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The Today list; the theme sync in HomePage.cs adjusts its colours.
    /// </summary>
    private VerticalStackLayout? WorkOrderList;

    /// <summary>
    /// Needs Application.Current to be set, so it works only once the app exists.
    /// </summary>
    private static object StaticResource(string key) => Application.Current!.Resources[key];

    private static Style StyleResource(string key) => (Style)StaticResource(key);

    private static IValueConverter ConverterResource(string key) => (IValueConverter)StaticResource(key);

    private void InitializeComponent()
    {
        Title = "Hoje";

        var agendaItem = new ToolbarItem { Text = "Agenda", Order = ToolbarItemOrder.Primary, Priority = 0 };
        agendaItem.SetBinding(MenuItem.CommandProperty, "AgendaCommand");
        ToolbarItems.Add(agendaItem);

        var historyItem = new ToolbarItem { Text = "Histórico", Order = ToolbarItemOrder.Primary, Priority = 1 };
        historyItem.SetBinding(MenuItem.CommandProperty, "HistoryCommand");
        ToolbarItems.Add(historyItem);

        var exitItem = new ToolbarItem { Text = "Sair", Order = ToolbarItemOrder.Secondary, Priority = 2 };
        exitItem.SetBinding(MenuItem.CommandProperty, "ExitCommand");
        ToolbarItems.Add(exitItem);

        var greetingSpan = new Span { FontAttributes = FontAttributes.Bold };
        greetingSpan.SetBinding(Span.TextProperty, "Greeting");
        var greetingLabel = new Label
        {
            Style = StyleResource("BodyLabel"),
            VerticalOptions = LayoutOptions.Center,
            FormattedText = new FormattedString { Spans = { new Span { Text = "Olá, " }, greetingSpan } },
        };

        var syncTap = new TapGestureRecognizer();
        syncTap.SetBinding(TapGestureRecognizer.CommandProperty, "SyncNowCommand");

        var syncIcon = new Image
        {
            Source = ImageSource.FromFile("sync.png"),
            HeightRequest = 20,
            WidthRequest = 20,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
        };
        syncIcon.SetBinding(VisualElement.IsVisibleProperty, "Syncing", converter: ConverterResource("InvertedBool"));

        var syncSpinner = new ActivityIndicator
        {
            Color = (Color)StaticResource("Accent"),
            HeightRequest = 20,
            WidthRequest = 20,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
        };
        syncSpinner.SetBinding(ActivityIndicator.IsRunningProperty, "Syncing");
        syncSpinner.SetBinding(VisualElement.IsVisibleProperty, "Syncing");

        var syncButton = new Grid
        {
            WidthRequest = 36,
            HeightRequest = 36,
            GestureRecognizers = { syncTap },
            Children = { syncIcon, syncSpinner },
        };
        Grid.SetColumn(syncButton, 1);
        SemanticProperties.SetDescription(syncButton, "Sincronizar");

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Children = { greetingLabel, syncButton },
        };

        var syncSummaryLabel = new Label
        {
            Style = StyleResource("MutedLabel"),
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center,
        };
        syncSummaryLabel.SetBinding(Label.TextProperty, "SyncSummary");

        var openSyncTap = new TapGestureRecognizer();
        openSyncTap.SetBinding(TapGestureRecognizer.CommandProperty, "OpenSyncCommand");
        var queueLinkLabel = new Label
        {
            Text = "Ver fila",
            Style = StyleResource("MutedLabel"),
            FontSize = 14,
            TextDecorations = TextDecorations.Underline,
            VerticalOptions = LayoutOptions.Center,
            GestureRecognizers = { openSyncTap },
        };

        var queueLink = new HorizontalStackLayout
        {
            Spacing = 12,
            Children = { syncSummaryLabel, queueLinkLabel },
        };
        queueLink.SetBinding(VisualElement.IsVisibleProperty, "ShowQueueLink");

        var syncHintLabel = new Label
        {
            Style = StyleResource("ErrorLabel"),
            FontSize = 14,
        };
        syncHintLabel.SetBinding(Label.TextProperty, "SyncHint");
        syncHintLabel.SetBinding(VisualElement.IsVisibleProperty, "SyncHint", converter: ConverterResource("StringNotEmpty"));

        var statusBar = new BoxView
        {
            WidthRequest = 3,
            VerticalOptions = LayoutOptions.Fill,
        };
        Grid.SetColumn(statusBar, 0);
        statusBar.SetBinding(BoxView.ColorProperty, "InProgress", converter: ConverterResource("StatusToColor"));

        var numberLabel = new Label { Style = StyleResource("MonoLabel") };
        numberLabel.SetBinding(Label.TextProperty, "InProgress.Number", converter: ConverterResource("WorkOrderNumber"));

        var statusLabel = new Label
        {
            FontFamily = "IBMPlexSans",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
        };
        statusLabel.SetBinding(Label.TextProperty, "InProgress", converter: ConverterResource("StatusToLabel"));
        statusLabel.SetBinding(Label.TextColorProperty, "InProgress", converter: ConverterResource("StatusToColor"));

        var customerLabel = new Label { Style = StyleResource("BodyLabel") };
        customerLabel.SetBinding(Label.TextProperty, "InProgress.CustomerName");

        var scheduledLabel = new Label { Style = StyleResource("MonoMutedLabel") };
        scheduledLabel.SetBinding(Label.TextProperty, "InProgress.ScheduledTime", converter: ConverterResource("TimeDisplay"));
        scheduledLabel.SetBinding(VisualElement.IsVisibleProperty, "InProgress.ScheduledTime", converter: ConverterResource("NullToBool"));

        var inProgressDetails = new VerticalStackLayout
        {
            Spacing = 4,
            Children = { numberLabel, statusLabel, customerLabel, scheduledLabel },
        };
        Grid.SetColumn(inProgressDetails, 1);

        var inProgressHeader = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(3)), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            Children = { statusBar, inProgressDetails },
        };

        var navigateButton = new Button { Text = "Navegar", Style = StyleResource("CompactButton") };
        navigateButton.SetBinding(Button.CommandProperty, "NavigateCommand");
        navigateButton.SetBinding(VisualElement.IsVisibleProperty, "CanNavigateInProgress");

        var whatsAppButton = new Button { Text = "WhatsApp", Style = StyleResource("CompactButton") };
        whatsAppButton.SetBinding(Button.CommandProperty, "WhatsAppCommand");
        whatsAppButton.SetBinding(VisualElement.IsVisibleProperty, "CanWhatsAppInProgress");

        var callButton = new Button { Text = "Ligar", Style = StyleResource("CompactButton") };
        callButton.SetBinding(Button.CommandProperty, "CallCommand");
        callButton.SetBinding(VisualElement.IsVisibleProperty, "CanCallInProgress");

        var contactActions = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { navigateButton, whatsAppButton, callButton },
        };

        var continueButton = new Button { Text = "Voltar à OS", Style = StyleResource("PrimaryButton") };
        continueButton.SetBinding(Button.CommandProperty, "ContinueCommand");

        var continueTap = new TapGestureRecognizer();
        continueTap.SetBinding(TapGestureRecognizer.CommandProperty, "ContinueCommand");

        var inProgressCard = new Border
        {
            Style = StyleResource("SurfaceCard"),
            GestureRecognizers = { continueTap },
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { inProgressHeader, contactActions, continueButton },
            },
        };
        inProgressCard.SetBinding(VisualElement.IsVisibleProperty, "InProgress", converter: ConverterResource("NullToBool"));

        var busyIndicator = new ActivityIndicator
        {
            Color = (Color)StaticResource("Accent"),
            HeightRequest = 36,
        };
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "Busy");
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "Busy");

        var errorLabel = new Label { Style = StyleResource("ErrorLabel") };
        errorLabel.SetBinding(Label.TextProperty, "Error");

        var retryButton = new Button { Text = "Tentar novamente", Style = StyleResource("SecondaryButton") };
        retryButton.SetBinding(Button.CommandProperty, "LoadCommand");

        var errorCard = new Border
        {
            Style = StyleResource("SurfaceCard"),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { errorLabel, retryButton },
            },
        };
        errorCard.SetBinding(VisualElement.IsVisibleProperty, "Error", converter: ConverterResource("StringNotEmpty"));

        var emptyLabel = new Label
        {
            Style = StyleResource("MutedLabel"),
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 24),
        };
        emptyLabel.SetBinding(Label.TextProperty, "Empty");
        emptyLabel.SetBinding(VisualElement.IsVisibleProperty, "Empty", converter: ConverterResource("StringNotEmpty"));

        var todaySectionLabel = new Label { Text = "Hoje", Style = StyleResource("SectionLabel") };
        todaySectionLabel.SetBinding(VisualElement.IsVisibleProperty, "Today.Count", converter: ConverterResource("CountToBool"));

        var todayList = WorkOrderList = new VerticalStackLayout();
        todayList.SetBinding(BindableLayout.ItemsSourceProperty, "Today");
        BindableLayout.SetItemTemplate(todayList, CreateWorkOrderItemTemplate());

        var loadMoreButton = new Button { Text = "Carregar mais", Style = StyleResource("SecondaryButton") };
        loadMoreButton.SetBinding(Button.CommandProperty, "LoadMoreTodayCommand");
        loadMoreButton.SetBinding(VisualElement.IsVisibleProperty, "HasMoreToday");

        var root = new VerticalStackLayout
        {
            Padding = new Thickness(16, 8, 16, 24),
            Spacing = 16,
            Children =
            {
                header,
                queueLink,
                syncHintLabel,
                inProgressCard,
                busyIndicator,
                errorCard,
                emptyLabel,
                todaySectionLabel,
                todayList,
                loadMoreButton,
            },
        };

        Content = new ScrollView { Content = root };
    }
}
