using VelteTec.Mobile.ViewModels;

namespace VelteTec.Mobile.Pages;

public partial class ExecutePage : ContentPage
{
    /// <summary>
    /// View model arrives by constructor injection from the service container.
    /// </summary>
    public ExecutePage(ExecuteViewModel viewModel)
    {
        InitializeComponent();
        // Set after InitializeComponent so XAML bindings resolve against this view model.
        BindingContext = viewModel;
    }
}
