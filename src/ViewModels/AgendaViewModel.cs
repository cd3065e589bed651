/*
 * Fetches the agenda through WorkOrderService and exposes its items. Busy is set for the duration
 * of the fetch. If an ApiException occurs, its message goes to Error and the previous Items stay
 * in place. OpenAsync routes to the detail page, passing the item's id in the query.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteTec.Mobile.Models;
using VelteTec.Mobile.Services;

namespace VelteTec.Mobile.ViewModels;

public partial class AgendaViewModel : ObservableObject
{
    private readonly WorkOrderService _workOrders;

    public AgendaViewModel(WorkOrderService workOrders)
    {
        _workOrders = workOrders;
        items = Array.Empty<AgendaItem>();
    }

    [ObservableProperty] private IReadOnlyList<AgendaItem> items;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private string? error;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Error is cleared first, so after a load it holds only that load's failure or null.
        Busy = true; Error = null;
        try
        {
            Items = (await _workOrders.GetAgendaAsync()).Items;
        }
        catch (ApiException ex) { Error = ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private Task OpenAsync(AgendaItem item) => Shell.Current.GoToAsync($"detail?id={item.Id}");
}
