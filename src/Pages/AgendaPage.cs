/*
 * The agenda screen: a list of order cards whose tap runs the view model's OpenCommand, reloaded
 * through LoadCommand each time the page appears.
 */
using VelteTec.Mobile.ViewModels;
using static VelteTec.Mobile.Pages.PageParts;

namespace VelteTec.Mobile.Pages;

public sealed class AgendaPage : ContentPage
{
    private readonly AgendaViewModel _viewModel;

    public AgendaPage(AgendaViewModel viewModel)
    {
        BindingContext = _viewModel = viewModel;
        Title = "Agenda";

        Content = Screen(Busy(), Error(), List("Items", () => OrderCard("OpenCommand")));
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.LoadCommand.Execute(null);
    }
}
