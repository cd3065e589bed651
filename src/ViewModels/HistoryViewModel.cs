/*
 * Shows a paged history of work orders, ten per page. Load resets to page 1 and replaces the list,
 * LoadMore appends the next page, and Open navigates to a work order's detail. Both loaders share
 * _page and _total and derive HasMore by comparing the loaded count with the server's total.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using VelteTec.Mobile.Models;
using VelteTec.Mobile.Services;

namespace VelteTec.Mobile.ViewModels;

public partial class HistoryViewModel : ObservableObject
{
    private readonly WorkOrderService _workOrders;
    private const int PageSize = 10;
    /// <summary>
    /// Set to 1 atomically while Load runs, so a second Load that starts meanwhile returns at once.
    /// </summary>
    private int _loading;
    private int _page;
    private int _total;

    public HistoryViewModel(WorkOrderService workOrders)
    {
        _workOrders = workOrders;
        Items = Array.Empty<WorkOrderListItem>();
    }

    [ObservableProperty] private IReadOnlyList<WorkOrderListItem> items;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private bool loadingMore;
    [ObservableProperty] private bool hasMore;
    [ObservableProperty] private string? error;
    [ObservableProperty] private string? empty;

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (Interlocked.CompareExchange(ref _loading, 1, 0) != 0) return;
        Error = null;
        _page = 1;
        // The busy indicator shows only for an empty list, so a refresh keeps the existing items
        // visible.
        if (Items.Count == 0) Busy = true;
        try
        {
            var page = await _workOrders.ListHistoryAsync(_page, PageSize);
            Items = page.Items;
            _total = page.TotalCount;
            // With a total of 23, the first page gives 10 items and HasMore is true; after two
            // more pages, 23 of 23 makes it false.
            HasMore = Items.Count < _total;
            Empty = Items.Count == 0 ? "Nenhuma OS no histórico." : null;
        }
        catch (ApiException ex) { Error = ex.Message; }
        finally { Busy = false; Interlocked.Exchange(ref _loading, 0); }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        if (!HasMore || LoadingMore) return;
        LoadingMore = true;
        Error = null;
        try
        {
            // The page advances only once the fetch succeeds, so a retry after any failure asks
            // for the same page.
            var page = await _workOrders.ListHistoryAsync(_page + 1, PageSize);
            _page++;
            // A new array replaces Items so the property setter sees a different value and raises
            // change notification.
            Items = Items.Concat(page.Items).ToArray();
            _total = page.TotalCount;
            HasMore = Items.Count < _total;
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
        }
        finally { LoadingMore = false; }
    }

    /// <summary>
    /// Goes to the "detail" route, passing the work order's id as the query parameter.
    /// </summary>
    [RelayCommand]
    private Task OpenAsync(WorkOrderListItem item) =>
        Shell.Current.GoToAsync($"detail?id={item.Id}");
}
