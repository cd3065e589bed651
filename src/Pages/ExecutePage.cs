using VelteTec.Mobile.ViewModels;

namespace VelteTec.Mobile.Pages;

public partial class ExecutePage : ContentPage
{
    /// <summary>
    /// View model arrives by constructor injection from the service container.
    /// </summary>
    public ExecutePage(DetailViewModel viewModel)
    {
        InitializeComponent();
        // Set after InitializeComponent so XAML bindings resolve against this view model.
        BindingContext = viewModel;
    }

    /// <summary>
    /// Reloads the order each time the page shows, except right after the camera or gallery.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is not DetailViewModel viewModel) return;
        if (viewModel.SkipNextAppearReload) viewModel.SkipNextAppearReload = false;
        else viewModel.LoadCommand.Execute(null);
    }
}
