using CommunityToolkit.Mvvm.Messaging;
using VelteTec.Mobile.Messages;
using VelteTec.Mobile.Models;
using VelteTec.Mobile.ViewModels;

namespace VelteTec.Mobile.Pages;

public partial class HomePage : ContentPage
{
    public HomePage(HomeViewModel vm, IMessenger messenger)
    {
        InitializeComponent();
        BindingContext = vm;
        messenger.Register<DarkModeChangedMessage>(this,
            (_, _) => MainThread.BeginInvokeOnMainThread(() => SyncWorkOrderListThemeColors()));
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        SyncWorkOrderListThemeColors();
        (BindingContext as HomeViewModel)?.LoadCommand.Execute(null);
    }

    /// <summary>
    /// <c>Shadow</c> on <see cref="CollectionView"/> is bugged on Android and can break scroll rendering —
    /// clear it there and rely on multi-color text for the spec contrast (≥4.5:1 on <c>StaticCardBackgroundColor</c>).
    /// </summary>
    private void SyncWorkOrderListThemeColors()
    {
        var list = WorkOrderList;
        if (Application.Current is null || list is null)
            return;

        list.MinimumHeightRequest = 0;
        if (list.Resources.TryGetValue("WoDarkPrimary", out var primary) && primary is Color primaryColor)
            list.Resources["AppOnBackground"] = primaryColor;
        if (list.Resources.TryGetValue("WoDarkSecondary", out var secondary) && secondary is Color secondaryColor)
            list.Resources["AppOnBackgroundSecondary"] = secondaryColor;
        if (list.Resources.TryGetValue("WoDarkDate", out var date) && date is Color dateColor)
            list.Resources["AppSecondaryText"] = dateColor;

#if ANDROID
        list.Shadow = null;
#endif
    }

    private void OnWorkOrderSelected(object sender, SelectionChangedEventArgs e)
    {
        if (BindingContext is not HomeViewModel vm)
            return;
        if (e.CurrentSelection.FirstOrDefault() is not WorkOrderListItem item)
            return;

        vm.NavigateToWorkOrderCommand
          .ExecuteAsync(item.Id)
          .SafeFireAndForget();

        if (sender is CollectionView cv)
            cv.SelectedItem = null;
    }
}
