using System;
using System.Collections.Generic;

namespace VelteTec.Mobile.Models;

/// <summary>
/// One entry of WorkOrderDetail's Events timeline. Metadata is kept as an unparsed string, so
/// readers must not assume it holds valid JSON. Being a positional record, two items with equal
/// fields compare equal.
/// </summary>
public sealed record WorkOrderEventItem(
    string Type,         // Tipo legible en español: "Creada", "Iniciada", etc.
    DateTime OccurredAt, // Fecha/hora local del evento
    string UserName,     // Nombre del usuario que registró el evento
    string Metadata      // Metadata libre (JSON o texto de asignaciones)
);

/// <summary>
/// Detalle embebido en Mobile para mostrar la pantalla de detalle dirigida al técnico.
/// Incluye evidencias, timeline y nombres de actores resueltos por la API.
/// </summary>
public sealed record WorkOrderDetail(
    // Datos base
    Guid Id,
    int Number,

    // Cliente
    Guid CustomerId,
    string CustomerName,
    string? CustomerPhone,
    string? CustomerWhatsapp,

    // Ubicación
    Guid LocationId,
    string? LocationSummary,

    // Técnico asignado (puede ser null)
    Guid? TechnicianId,
    string? TechnicianName,

    // Contenido
    string? Description,
    string Priority,
    string Status,

    // Programación
    DateOnly? ScheduledDate,
    TimeOnly? ScheduledTime,

    // Nota del administrador
    string? ManagerNotes,

    // Auditoría
    DateTime CreatedAt,
    DateTime? StartedAt,
    DateTime? CompletedAt,

    // Control de concurrencia
    int Version,

    // Timeline
    IReadOnlyList<WorkOrderEventItem> Events,

    // Observaciones de ejecución del técnico
    IReadOnlyList<ObservationItem>? Observations = null,

    // Fotos de evidencia adjuntas
    IReadOnlyList<PhotoItem>? Photos = null,

    // Gastos registrados por el técnico
    IReadOnlyList<ExpenseItem>? Expenses = null,

    // Firma del cliente (null si no existe)
    SignatureItem? Signature = null
);

/// <summary>
/// One technician note in WorkOrderDetail.Observations. That list defaults to null, so screens must
/// handle null as well as empty.
/// </summary>
public sealed record ObservationItem(
    Guid Id,
    string Text,
    DateTime CreatedAt,
    string UserName
);
