/*
 * Picks an order's status colour from the application resources. StatusOf reads the status from
 * any of the three item types, and StatusToLabelConverter shares it.
 */
using System.Globalization;

namespace VelteTec.Mobile.Converters;

/// <summary>
/// The status colour of an order from Colors.xaml; an urgent order that is not finished shows the
/// urgent colour instead.
/// </summary>
public sealed class StatusToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        var status = StatusOf(value);
        // Only detail and list items carry Priority here, so an AgendaItem is never treated as
        // urgent.
        var urgent = value is Models.WorkOrderDetail { Priority: "Urgente" } or Models.WorkOrderListItem { Priority: "Urgente" };
        // Arm order matters: finished and cancelled come before urgency. An urgent Concluida order
        // stays StatusDone, while an urgent Agendada one becomes StatusUrgent.
        var key = status switch
        {
            "Concluida" => "StatusDone",
            "Cancelada" => "StatusCancel",
            _ when urgent => "StatusUrgent",
            "Agendada" or "Reagendada" => "StatusScheduled",
            "ACaminho" or "EmAtendimento" => "StatusActive",
            _ => "StatusOpen"
        };
        // A missing key, or no running Application, falls back to gray.
        return Application.Current?.Resources.TryGetValue(key, out var color) == true ? color : Colors.Gray;
    }

    internal static string? StatusOf(object? value) => value switch
    {
        Models.WorkOrderDetail order => order.Status,
        Models.WorkOrderListItem item => item.Status,
        Models.AgendaItem item => item.Status,
        _ => null
    };

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
