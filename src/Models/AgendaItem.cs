/*
 * Immutable numbered agenda entry whose technician, date and time may be null.
 */
namespace VelteTec.Mobile.Models;

public sealed record AgendaItem(
    Guid Id,
    int Number,
    Guid? TechnicianId,
    string? TechnicianName,
    DateOnly? ScheduledDate,
    TimeOnly? ScheduledTime,
    string Status,
    string CustomerName);
