/*
 * Backs a work order detail screen. The "id" query parameter triggers a load, and the loaded
 * order's Status string decides which actions the Can* properties enable. Each action calls
 * WorkOrderService, replaces Order with the detail it returns, and refreshes the derived
 * properties. Busy, Error and ActionHint are shared by every command. SkipNextAppearReload is
 * raised just before the camera or gallery opens, so returning from them does not force a reload.
 */
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using VelteTec.Mobile.Helpers;
using VelteTec.Mobile.Models;
using VelteTec.Mobile.Services;

namespace VelteTec.Mobile.ViewModels;

[QueryProperty(nameof(Id), "id")]
public partial class DetailViewModel : ObservableObject
{
    private readonly WorkOrderService _workOrders;
    /// <summary>
    /// Filled by Shell navigation through the "id" query property; OnIdChanged starts a load when
    /// the value parses as a Guid.
    /// </summary>
    [ObservableProperty] private string id;

    /// <summary>
    /// Assigning a new Order raises change notifications for every derived property listed here, so
    /// status-dependent buttons and texts update together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEnRoute), nameof(CanStart), nameof(CanRecord), nameof(CanComplete), nameof(CanExpense), nameof(IsCancelled), nameof(CanCall), nameof(CanWhatsApp), nameof(HasSchedule), nameof(HasMinimumEvidence), nameof(Title), nameof(NumberText), nameof(WhenText))]
    private WorkOrderDetail? order;

    [ObservableProperty] private bool busy;
    [ObservableProperty] private string? error;
    [ObservableProperty] private string? actionHint;
    [ObservableProperty] private string observationText;
    [ObservableProperty] private string signerName;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContextToggleLabel))]
    private bool contextExpanded;

    /// <summary>
    /// Setado quando operações do dispositivo (câmera/galeria) abrem — evita
    /// recarregar a OS ao retornar dessas operações.
    /// </summary>
    public bool SkipNextAppearReload { get; set; }

    public DetailViewModel(WorkOrderService workOrders)
    {
        _workOrders = workOrders;
        id = "";
        observationText = "";
        signerName = "";
    }

    /// <summary>
    /// The load is started without being awaited; LoadAsync catches ApiException itself and always
    /// resets Busy.
    /// </summary>
    partial void OnIdChanged(string value)
    {
        if (Guid.TryParse(value, out _))
        { _ = LoadAsync(); }
    }

    /// <summary>
    /// Status is compared as exact strings; for example "ACaminho" enables only CanStart and
    /// CanExpense, and "Cancelada" enables no action.
    /// </summary>
    public bool CanEnRoute => Order?.Status is "Aberta" or "Agendada" or "Reagendada";
    public bool CanStart => Order?.Status == "ACaminho";
    public bool CanRecord => Order?.Status == "EmAtendimento";
    public bool CanComplete => Order?.Status == "EmAtendimento";
    public bool CanExpense => Order?.Status is "Aberta" or "Agendada" or "Reagendada" or "ACaminho" or "EmAtendimento";
    public bool IsCancelled => Order?.Status == "Cancelada";

    /// <summary>
    /// Any single observation, photo or signature is enough; a null collection counts as zero.
    /// </summary>
    public bool HasMinimumEvidence => Order is not null
        && ((Order.Observations?.Count ?? 0) > 0
            || (Order.Photos?.Count ?? 0) > 0
            || Order.Signature is not null);

    public string? Title => Order is null ? "OS" : $"OS #{Order.Number}";
    public string? NumberText => Order is null ? null : $"OS #{Order.Number}";
    /// <summary>
    /// Formats as day/month/year, adding hours:minutes only when a scheduled time exists; with no
    /// date the text is null and HasSchedule is false.
    /// </summary>
    public string? WhenText => Order?.ScheduledDate is null
        ? null
        : (Order.ScheduledTime is null
            ? $"{Order.ScheduledDate:dd/MM/yyyy}"
            : $"{Order.ScheduledDate:dd/MM/yyyy} {Order.ScheduledTime:HH\\:mm}");

    public bool HasSchedule => Order?.ScheduledDate is not null;

    public bool CanCall => !string.IsNullOrWhiteSpace(Order?.CustomerPhone);
    /// <summary>
    /// Also true when only a regular phone exists, matching the fallback in WhatsAppAsync.
    /// </summary>
    public bool CanWhatsApp => !string.IsNullOrWhiteSpace(Order?.CustomerWhatsapp) || CanCall;
    public string ContextToggleLabel => ContextExpanded ? "Ocultar detalhes" : "Onde, quem e quando";

    /// <summary>
    /// Re-raises the same derived properties as the attribute on Order, and is called after each
    /// successful service call.
    /// </summary>
    private void NotifyState()
    {
        OnPropertyChanged(nameof(CanEnRoute));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanRecord));
        OnPropertyChanged(nameof(CanComplete));
        OnPropertyChanged(nameof(CanExpense));
        OnPropertyChanged(nameof(IsCancelled));
        OnPropertyChanged(nameof(CanCall));
        OnPropertyChanged(nameof(CanWhatsApp));
        OnPropertyChanged(nameof(HasSchedule));
        OnPropertyChanged(nameof(HasMinimumEvidence));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(NumberText));
        OnPropertyChanged(nameof(WhenText));
    }

    /// <summary>
    /// An HTTP 409 Conflict becomes a prompt to sync and retry; any other API failure shows the
    /// exception's own message.
    /// </summary>
    private static string ConflictMessage(ApiException exception) =>
        exception.StatusCode == HttpStatusCode.Conflict
            ? "A OS foi alterada. Sincronize e tente de novo."
            : exception.Message;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Returns quietly for an id that is not a Guid, so a refresh command with no id does
        // nothing.
        if (!Guid.TryParse(Id, out Guid orderId))
        { return; }
        Busy = true; Error = null;
        try { Order = await _workOrders.GetAsync(orderId); NotifyState(); }
        catch (ApiException exception) { Error = ConflictMessage(exception); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task EnRouteAsync()
    {
        if (Order is null || !CanEnRoute) return;
        Busy = true; Error = null;
        // The order's Version is sent with the transition, and a 409 reply is turned into the sync
        // message by ConflictMessage.
        try { Order = await _workOrders.EnRouteAsync(Order.Id, Order.Version); NotifyState(); }
        catch (ApiException exception) { Error = ConflictMessage(exception); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        if (Order is null || !CanStart) return;
        Busy = true; Error = null;
        try { Order = await _workOrders.StartAsync(Order.Id, Order.Version); NotifyState(); }
        catch (ApiException exception) { Error = ConflictMessage(exception); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task CompleteAsync()
    {
        // Checks run in order: status first, then evidence. Both only set a hint and never call
        // the service.
        if (Order is null || !CanComplete)
        {
            ActionHint = "Comece o atendimento antes de finalizar.";
            return;
        }
        if (!HasMinimumEvidence)
        {
            ActionHint = "Registre uma foto, observação ou assinatura.";
            return;
        }
        Busy = true; Error = null; ActionHint = null;
        try
        {
            Order = await _workOrders.CompleteAsync(Order.Id, Order.Version);
            NotifyState();
            // Navigation back happens only after the completion succeeds; on an ApiException the
            // user stays on the page with the error shown.
            await Shell.Current.GoToAsync("..");
        }
        catch (ApiException exception) { Error = ConflictMessage(exception); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void ToggleContext() => ContextExpanded = !ContextExpanded;

    [RelayCommand]
    private async Task CopyAsync(string? text)
    {
        // Blank or whitespace text is ignored and no hint is shown.
        if (string.IsNullOrWhiteSpace(text)) return;
        await Clipboard.Default.SetTextAsync(text);
        ActionHint = "Copiado.";
    }

    [RelayCommand]
    private Task NavigateAsync() => Order is null
        ? Task.CompletedTask
        : WorkOrderService.NavigateAsync(Order.LocationSummary);

    [RelayCommand]
    private Task CallAsync() => Order is null
        ? Task.CompletedTask
        : WorkOrderService.CallAsync(Order.CustomerPhone);

    [RelayCommand]
    private Task WhatsAppAsync() => Order is null
        ? Task.CompletedTask
        : WorkOrderService.WhatsAppAsync(string.IsNullOrWhiteSpace(Order.CustomerWhatsapp) ? Order.CustomerPhone : Order.CustomerWhatsapp);

    [RelayCommand]
    private Task OpenExpenseAsync() => Order is null
        ? Task.CompletedTask
        : Shell.Current.GoToAsync($"expense?id={Order.Id}");

    [RelayCommand]
    private async Task AddObservationAsync()
    {
        // A missing order, a status other than "EmAtendimento" and blank text all produce this
        // same hint.
        if (Order is null || !CanRecord || string.IsNullOrWhiteSpace(ObservationText))
        {
            ActionHint = "Escreva a observação.";
            return;
        }
        await RunAsync(async () =>
        {
            // The text is trimmed before sending and cleared only after the call returns, so a
            // failed save keeps what was typed.
            Order = await _workOrders.AddObservationAsync(Order.Id, ObservationText.Trim());
            ObservationText = "";
        });
    }

    [RelayCommand]
    private async Task AddPhotoAsync()
    {
        if (Order is null || !CanRecord) return;
        // Set before the camera opens and reset only if opening throws; a cancelled capture (null
        // result) leaves it set.
        SkipNextAppearReload = true; // câmera abre — não recarrega ao retornar
        FileResult? photo;
        try { photo = await MediaCapture.TakePhotoAsync(); }
        catch (Exception) { SkipNextAppearReload = false; Error = "Não foi possível abrir a câmera. Tente de novo."; return; }
        if (photo is null) return;
        // The upload reads this stream inside RunAsync, and await using disposes it only after
        // RunAsync finishes.
        await using Stream stream = File.OpenRead(photo.FullPath);
        await RunAsync(async () =>
        {
            Order = await _workOrders.AddPhotoAsync(
                Order.Id, stream, photo.FileName, photo.ContentType);
        });
    }

    [RelayCommand]
    private async Task AddSignatureAsync()
    {
        // The signer's name is required before the gallery opens, so a picked image is never sent
        // without a name.
        if (Order is null || !CanRecord || string.IsNullOrWhiteSpace(SignerName))
        {
            ActionHint = "Informe o nome de quem assina.";
            return;
        }
        SkipNextAppearReload = true; // galeria abre — não recarrega ao retornar
        FileResult? photo;
        try { photo = await MediaCapture.PickPhotoAsync(); }
        catch (Exception) { SkipNextAppearReload = false; Error = "Não foi possível abrir a galeria. Tente de novo."; return; }
        if (photo is null) return;
        await using Stream stream = File.OpenRead(photo.FullPath);
        await RunAsync(async () =>
        {
            Order = await _workOrders.AddSignatureAsync(
                Order.Id, stream, SignerName.Trim(), photo.FileName, photo.ContentType);
        });
    }

    /// <summary>
    /// Shared wrapper for the record actions. It clears Error and ActionHint, raises the derived
    /// properties only after the action succeeds, converts only ApiException into Error, and always
    /// clears Busy.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        Busy = true; Error = null; ActionHint = null;
        try { await action(); NotifyState(); }
        catch (ApiException exception) { Error = ConflictMessage(exception); }
        finally { Busy = false; }
    }
}
