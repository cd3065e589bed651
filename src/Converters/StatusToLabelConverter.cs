using System.Globalization;

namespace VelteTec.Mobile.Converters;

/// <summary>
/// The Portuguese label of an order's status; takes the whole item (WorkOrderDetail,
/// WorkOrderListItem or AgendaItem).
/// </summary>
public sealed class StatusToLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        StatusToColorConverter.StatusOf(value) switch
        {
            "ACaminho" => "A caminho",
            "EmAtendimento" => "Em atendimento",
            "Concluida" => "Concluída",
            var status => status ?? ""
        };

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
