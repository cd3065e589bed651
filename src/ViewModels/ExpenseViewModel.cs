/*
 * Collects one expense for the work order whose id arrives as the "id" navigation query parameter,
 * and submits it through WorkOrderService. The category, amount and notes fields are bound to the
 * form. Save checks that the id parses as a Guid and that the amount is above zero, sends the
 * expense dated today, and navigates back on success. An API failure leaves the user on the form
 * with an error message.
 */
using System.Globalization;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using VelteTec.Mobile.Helpers;
using VelteTec.Mobile.Services;

namespace VelteTec.Mobile.ViewModels;

[QueryProperty(nameof(Id), "id")]
public partial class ExpenseViewModel : ObservableObject
{
    private readonly WorkOrderService _workOrders;

    public ExpenseViewModel(WorkOrderService workOrders)
    {
        _workOrders = workOrders;
        Id = "";
        // The category starts on the first entry, so one is always selected; it is mapped through
        // StatusHelper.ExpenseApiValue before sending.
        Category = Categories[0];
        Amount = "";
        Notes = "";
    }

    [ObservableProperty]
    private string id;

    [ObservableProperty]
    private bool busy;

    [ObservableProperty]
    private string? error;

    [ObservableProperty]
    private string category;

    [ObservableProperty]
    private string amount;

    [ObservableProperty]
    private string notes;

    public string[] Categories { get; } =
    {
        "Alimentação", "Combustível", "Hotel", "Pedágio",
        "Estacionamento", "Transporte", "Outros"
    };

    /// <summary>
    /// Opening a different work order clears any error left from the previous one.
    /// </summary>
    partial void OnIdChanged(string value) => Error = null;

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A non-Guid id, a blank or unparseable amount, zero and negatives all stop here.
        // "1.234,56" contains a comma, so it is read as pt-BR and gives 1234.56; "15.50" has no
        // comma, so it is read as invariant and gives 15.50.
        if (!Guid.TryParse(Id, out var osId)
            || !TryParseAmount(Amount, out var value) || value <= 0)
        {
            Error = "Informe um valor maior que zero.";
            return;
        }

        Busy = true;
        Error = null;
        try
        {
            // The date is the device's local day; blank notes go as null, other notes are trimmed.
            await _workOrders.AddExpenseAsync(
                osId,
                StatusHelper.ExpenseApiValue(Category),
                value,
                DateOnly.FromDateTime(DateTime.Now),
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());
            // The form is left only after the save succeeds.
            await Shell.Current.GoToAsync("..");
        }
        catch (ApiException ex)
        {
            // A 409 Conflict gets a sync hint, and other API errors show their own message; Busy
            // is reset in finally either way.
            Error = ex.StatusCode == HttpStatusCode.Conflict
                ? "A OS foi alterada. Sincronize e tente de novo."
                : ex.Message;
        }
        finally { Busy = false; }
    }

    // Campo nativo de decimal em pt-BR aceita "15,50", "1.234,56" ou "15"; sem vírgula, o ponto é
    // o separador decimal ("15.50").
    private static bool TryParseAmount(string? text, out decimal value) =>
        (text?.Contains(',') == true && decimal.TryParse(text, NumberStyles.Number, new CultureInfo("pt-BR"), out value))
        || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
