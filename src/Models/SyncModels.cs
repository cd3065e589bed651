/*
 * Immutable positional records that carry the request and response data for login, token refresh,
 * agenda, version and push and pull sync exchanges.
 */
using System;
using System.Collections.Generic;

namespace VelteTec.Mobile.Models;

public sealed record AgendaResponse(IReadOnlyList<AgendaItem> Items);
public sealed record VersionRequest(int Version);
public sealed record LoginRequest(string Email, string Password);
public sealed record RefreshRequest(string RefreshToken);
/// <summary>
/// The three file fields are nullable, so an operation need not carry an attachment, and Payload is
/// typed object, leaving its shape open.
/// </summary>
public sealed record SyncOperationItem(Guid OperationId, string Type, Guid WorkOrderId, object Payload, string? FileBase64, string? FileName, string? ContentType);
public sealed record PushRequest(IReadOnlyList<SyncOperationItem> Operations);
public sealed record PushItemResult(Guid OperationId, int StatusCode, string Message, bool Rejected);
public sealed record PushResponse(IReadOnlyList<PushItemResult> Results);
public sealed record PullResponse(IReadOnlyList<WorkOrderDetail> WorkOrders, IReadOnlyList<object> Customers, IReadOnlyList<object> Locations, string NextSyncToken);
