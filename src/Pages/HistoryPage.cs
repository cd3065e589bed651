/*
 * The history screen. LoadCommand reloads it on each appearance, and a load-more button shows
 * while HasMore is true.
 */
using VelteTec.Mobile.ViewModels;
using static VelteTec.Mobile.Pages.PageParts;

namespace VelteTec.Mobile.Pages;

public sealed class HistoryPage : ContentPage
{
    private readonly HistoryViewModel _viewModel;

    public HistoryPage(HistoryViewModel viewModel)
    {
        BindingContext = _viewModel = viewModel;
        Title = "Histórico";

        Content = Screen(
            Busy(), Error(),
            Label("MutedLabel", "Empty").VisibleWhen("Empty", Converter("StringNotEmpty")),
            List("Items", () => OrderCard("OpenCommand")),
            Button("Carregar mais", "SecondaryButton", "LoadMoreCommand").VisibleWhen("HasMore"));
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.LoadCommand.Execute(null);
    }
}
