/*
 * Immutable observation text payload; OperationId is optional and defaults to null when omitted.
 */
namespace VelteTec.Mobile.Models;

public sealed record ObservationRequest(string Text, string? OperationId = null);
