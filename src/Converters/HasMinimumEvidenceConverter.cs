using System.Globalization;

namespace VelteTec.Mobile.Converters;

/// <summary>
/// Convierte WorkOrderDetail a bool indicando si tiene evidencia mínima.
/// </summary>
public sealed class HasMinimumEvidenceConverter : IValueConverter
{
    /// <summary>
    /// Any value other than a WorkOrderDetail, including null, yields false, so the bound control
    /// treats missing data as lacking evidence.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Models.WorkOrderDetail detail)
        {
            return false;
        }

        // Evidencia mínima = al menos 1 observación O 1 foto O 1 firma
        var hasObservations = detail.Observations?.Count > 0;
        // A null collection gives a null comparison, which counts as false.
        var hasPhotos = detail.Photos?.Count > 0;
        var hasSignature = detail.Signature != null;

        return hasObservations || hasPhotos || hasSignature;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way only; binding this converter TwoWay throws.
        throw new NotSupportedException();
    }
}
