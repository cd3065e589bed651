using CommunityToolkit.Mvvm.Messaging;
using VelteTec.Mobile.Messages;
using VelteTec.Mobile.Models;
using VelteTec.Mobile.Services;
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
        var cv = WorkOrderList;
        if (Application.Current is null || cv is null)
            return;

        cv.MinimumHeightRequest = 0;
        if (cv.Resources.TryGetValue("WoDarkPrimary", out var p1) && p1 is Color pr)
            cv.Resources["AppOnBackground"] = pr;
        if (cv.Resources.TryGetValue("WoDarkSecondary", out var s1) && s1 is Color sr)
            cv.Resources["AppOnBackgroundSecondary"] = sr;
        if (cv.Resources.TryGetValue("WoDarkDate", out var d1) && d1 is Color dr)
            cv.Resources["AppSecondaryText"] = dr;

#if ANDROID
        cv.Shadow = null;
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
