/*
 * Builds the home screen from LocalStore and AuthService. LoadAsync fills in the greeting, the
 * network hint, the first page of today's orders, the order in progress and the sync queue counts.
 * LoadMoreTodayAsync appends later pages and records its position in _page, which each LoadAsync
 * resets. SyncNowAsync runs SyncEngine and then reloads everything from the store. The remaining
 * commands either navigate through Shell routes or pass an order's location, WhatsApp number or
 * phone to WorkOrderService; the in-progress variants reuse the per-item ones.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteTec.Mobile.Data;
using VelteTec.Mobile.Models;
using VelteTec.Mobile.Services;

namespace VelteTec.Mobile.ViewModels;

// Tela "Hoje": tudo vem do banco local, para abrir igual com ou sem rede.
public partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// With 23 orders today, the first load shows 10, and two more loads bring the list to 20 and
    /// then 23.
    /// </summary>
    private const int PageSize = 10;
    private readonly LocalStore _store;
    private readonly AuthService _auth;
    private readonly SyncEngine _sync;
    /// <summary>
    /// Number of the last page read into Today. It starts at 0 and is set to 1 by each LoadAsync.
    /// </summary>
    private int _page;

    public HomeViewModel(LocalStore store, AuthService auth, SyncEngine sync)
    {
        _store = store;
        _auth = auth;
        _sync = sync;
        greeting = "";
        today = Array.Empty<WorkOrderListItem>();
        // Shows the summary for zero pending and zero failed until the first load reads the real
        // counts.
        syncSummary = SyncViewModel.FormatSummary(0, 0);
    }

    [ObservableProperty] private string greeting;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private string? error;
    [ObservableProperty] private string? empty;
    [ObservableProperty] private IReadOnlyList<WorkOrderListItem> today;
    [ObservableProperty] private bool hasMoreToday;
    /// <summary>
    /// Setting InProgress also raises change notifications for the three Can* properties, because
    /// they are computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanNavigateInProgress), nameof(CanWhatsAppInProgress), nameof(CanCallInProgress))]
    private WorkOrderListItem? inProgress;
    [ObservableProperty] private bool syncing;
    [ObservableProperty] private string syncSummary;
    [ObservableProperty] private bool showQueueLink;
    [ObservableProperty] private string? syncHint;

    /// <summary>
    /// All three are false when InProgress is null, which disables the in-progress actions.
    /// </summary>
    public bool CanNavigateInProgress => !string.IsNullOrWhiteSpace(InProgress?.LocationSummary);
    public bool CanWhatsAppInProgress => InProgress?.HasWhatsApp == true;
    public bool CanCallInProgress => InProgress?.HasPhone == true;

    [RelayCommand]
    private async Task LoadAsync()
    {
        Busy = true; Error = null;
        // Keeps only the first word of the name, so "A B" gives "A". With no signed-in user the
        // greeting is empty.
        Greeting = _auth.CurrentUser?.Name.Split(' ')[0] ?? "";
        // Connectivity is read once per load, so the hint reflects the network state at that
        // moment.
        SyncHint = Connectivity.Current.NetworkAccess == NetworkAccess.Internet
            ? null
            : "Sem rede. As mudanças ficam na fila do aparelho.";
        try
        {
            // Each load restarts paging at page 1 and replaces Today instead of appending to it.
            _page = 1;
            var page = await _store.ListTodayAsync(_page, PageSize);
            Today = page.Items;
            // More pages remain while fewer items are shown than the total the store reports.
            HasMoreToday = Today.Count < page.TotalCount;
            Empty = Today.Count == 0 ? "Nenhuma OS para hoje." : null;
            InProgress = await _store.GetInProgressAsync();
            var (pending, failed) = await _store.CountsAsync();
            SyncSummary = SyncViewModel.FormatSummary(pending, failed);
            // The queue link appears when either count is non-zero.
            ShowQueueLink = pending + failed > 0;
        }
        catch (InvalidOperationException ex) { Error = ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task LoadMoreTodayAsync()
    {
        // Guards the command so it does nothing once the last page is shown.
        if (!HasMoreToday) return;
        try
        {
            // The page advances only after the read succeeds, so a retry asks for the same page.
            var page = await _store.ListTodayAsync(_page + 1, PageSize);
            _page++;
            // Building a new array changes the Today reference, which raises the property change
            // that bound lists refresh from.
            Today = Today.Concat(page.Items).ToArray();
            HasMoreToday = Today.Count < page.TotalCount;
        }
        catch (InvalidOperationException ex) { Error = ex.Message; }
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        // A second tap while a sync is running returns immediately instead of starting another
        // sync.
        if (Syncing) return;
        Syncing = true;
        try { await _sync.SynchronizeAsync(true); }
        finally { Syncing = false; }
        // The reload runs only when the sync did not throw, because an exception leaves through
        // the finally; Syncing is already cleared by then.
        await LoadAsync();
    }

    [RelayCommand]
    private Task NavigateToWorkOrderAsync(Guid id) => Shell.Current.GoToAsync($"detail?id={id}");

    [RelayCommand]
    private Task OpenAsync(WorkOrderListItem item) => NavigateToWorkOrderAsync(item.Id);

    [RelayCommand]
    private Task ContinueAsync() => InProgress is null ? Task.CompletedTask : NavigateToWorkOrderAsync(InProgress.Id);

    [RelayCommand]
    private Task NavigateItemAsync(WorkOrderListItem? item) => WorkOrderService.NavigateAsync(item?.LocationSummary);

    [RelayCommand]
    private Task WhatsAppItemAsync(WorkOrderListItem? item) => WorkOrderService.WhatsAppAsync(
        string.IsNullOrWhiteSpace(item?.CustomerWhatsapp) ? item?.CustomerPhone : item.CustomerWhatsapp);

    [RelayCommand]
    private Task CallItemAsync(WorkOrderListItem? item) => WorkOrderService.CallAsync(item?.CustomerPhone);

    /// <summary>
    /// These three reuse the per-item commands on InProgress, which may be null.
    /// </summary>
    [RelayCommand]
    private Task NavigateAsync() => NavigateItemAsync(InProgress);

    [RelayCommand]
    private Task WhatsAppAsync() => WhatsAppItemAsync(InProgress);

    [RelayCommand]
    private Task CallAsync() => CallItemAsync(InProgress);

    [RelayCommand]
    private Task OpenSyncAsync() => Shell.Current.GoToAsync("sync");

    [RelayCommand]
    private Task AgendaAsync() => Shell.Current.GoToAsync("agenda");

    [RelayCommand]
    private Task HistoryAsync() => Shell.Current.GoToAsync("history");

    [RelayCommand]
    private async Task ExitAsync()
    {
        await _auth.Logout();
        // Logout completes before the absolute route to login replaces the navigation stack.
        await Shell.Current.GoToAsync("//login");
    }
}
