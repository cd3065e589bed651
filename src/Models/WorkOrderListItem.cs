namespace VelteTec.Mobile.Models;

/// <summary>
/// One card of the Home and History lists. WhatsApp falls back to the phone, as on the detail screen.
/// </summary>
public sealed record WorkOrderListItem(
    Guid Id,
    int Number,
    string CustomerName,
    string Status,
    string Priority,
    DateOnly? ScheduledDate,
    TimeOnly? ScheduledTime,
    string? LocationSummary,
    string? CustomerPhone,
    string? CustomerWhatsapp)
{
    public bool HasPhone => !string.IsNullOrWhiteSpace(CustomerPhone);
    public bool HasWhatsApp => !string.IsNullOrWhiteSpace(CustomerWhatsapp) || HasPhone;

    public static WorkOrderListItem From(WorkOrderDetail order) => new(
        order.Id, order.Number, order.CustomerName, order.Status, order.Priority, order.ScheduledDate,
        order.ScheduledTime, order.LocationSummary, order.CustomerPhone, order.CustomerWhatsapp);
}

public sealed record PagedResult<T>(IReadOnlyList<T> Items, int TotalCount);
