/*
 * The sync queue screen: a summary line, a retry button running RetryCommand, and one card per
 * queued change. LoadCommand reloads it whenever the page appears.
 */
using VelteTec.Mobile.Data;
using VelteTec.Mobile.ViewModels;
using static VelteTec.Mobile.Pages.PageParts;

namespace VelteTec.Mobile.Pages;

public sealed class SyncPage : ContentPage
{
    private readonly SyncViewModel _viewModel;

    public SyncPage(SyncViewModel viewModel)
    {
        BindingContext = _viewModel = viewModel;
        Title = "Sincronização";

        Content = Screen(
            Label("BodyLabel", "Summary"),
            Button("Tentar de novo", "PrimaryButton", "RetryCommand"),
            Busy(), Error(),
            List("Items", QueueRow));
    }

    /// <summary>
    /// A queued change: its type and status in Portuguese, and the last error.
    /// </summary>
    private static View QueueRow()
    {
        var type = new Label { Style = Style("BodyLabel"), FontAttributes = FontAttributes.Bold };
        var status = new Label { Style = Style("MutedLabel") };
        var row = new Border
        {
            Style = Style("SurfaceCard"),
            Content = new VerticalStackLayout
            {
                Spacing = 4,
                Children = { type, status, Label("ErrorLabel", "Error").VisibleWhen("Error", Converter("StringNotEmpty")) }
            }
        };
        // The type and status labels are set in code when an item is bound, using the view model's
        // Portuguese label helpers. A context that is not a SyncOperationRow leaves them as they
        // were.
        row.BindingContextChanged += (_, _) =>
        {
            if (row.BindingContext is not SyncOperationRow item) return;
            type.Text = SyncViewModel.TypeLabel(item.Type);
            status.Text = SyncViewModel.StatusLabel(item.Status);
        };
        return row;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.LoadCommand.Execute(null);
    }
}
