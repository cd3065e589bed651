/*
 * Backs the sync-queue screen: LoadAsync reads queue rows and pending/failed counts from
 * LocalStore and turns the counts into a summary line. RetryAsync checks connectivity, runs
 * SynchronizeAsync(true) and then reuses LoadAsync to show the new state. Static helpers map
 * status and operation-type codes to Portuguese labels, passing unknown codes through unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Networking;
using VelteTec.Mobile.Data;
using VelteTec.Mobile.Services;

namespace VelteTec.Mobile.ViewModels;

// Tela de sincronizacao: a fila e o resumo sao recarregados pelo comando
// de carga e apos cada nova tentativa de envio.
public partial class SyncViewModel : ObservableObject
{
    private readonly LocalStore _store;
    private readonly SyncEngine _sync;

    [ObservableProperty] private IReadOnlyList<SyncOperationRow> items;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private string? error;
    [ObservableProperty] private string summary;

    public SyncViewModel(LocalStore store, SyncEngine sync)
    {
        _store = store;
        _sync = sync;
        items = Array.Empty<SyncOperationRow>();
        summary = "Sincronizado";
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // Items is set before the counts are read, so if CountsAsync throws, the list updates
            // while Summary keeps its previous text.
            Items = await _store.ListQueueAsync();
            var (pending, failed) = await _store.CountsAsync();
            Summary = FormatSummary(pending, failed);
        }
        catch (InvalidOperationException ex)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private async Task RetryAsync()
    {
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            Error = "Sem rede. Conecte-se para sincronizar.";
            return;
        }

        Busy = true;
        Error = null;
        try
        {
            await _sync.SynchronizeAsync(true);
            // Runs only if synchronization returns without throwing, so after a caught failure the
            // list still shows the state from before the retry.
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
        }
        catch (HttpRequestException)
        {
            Error = "Sem rede. A fila permanece no aparelho.";
        }
        finally
        {
            // Reset in finally so the busy state clears on caught errors and on any other
            // exception.
            Busy = false;
        }
    }

    public static string FormatSummary(int pending, int failed)
    {
        // Failures win over pending: (3, 2) gives "2 itens falharam na sincronização"; (0, 1)
        // gives "1 item aguardando sincronização"; (0, 0) gives "Sincronizado".
        if (failed > 0)
            return failed == 1 ? "1 item falhou na sincronização" : $"{failed} itens falharam na sincronização";
        if (pending > 0)
            return pending == 1 ? "1 item aguardando sincronização" : $"{pending} itens aguardando sincronização";
        return "Sincronizado";
    }

    /// <summary>
    /// An unrecognised status comes back unchanged, e.g. "Queued" stays "Queued".
    /// </summary>
    public static string StatusLabel(string status) => status switch
    {
        "Pending" => "Aguardando",
        "Syncing" => "Enviando",
        "Synced" => "Sincronizado",
        "Failed" => "Falhou",
        _ => status
    };

    public static string TypeLabel(string type) => type switch
    {
        "EnRouteWorkOrder" => "A caminho",
        "StartWorkOrder" => "Início",
        "AddObservation" => "Observação",
        "AddPhoto" => "Foto",
        "AddExpense" => "Despesa",
        "AddSignature" => "Assinatura",
        "CompleteWorkOrder" => "Conclusão",
        _ => type
    };
}
