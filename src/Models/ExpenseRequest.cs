/*
 * Expense payload without an Id or receipt URL; OperationId defaults to null when omitted.
 */
namespace VelteTec.Mobile.Models;

public sealed record ExpenseRequest(string Category, decimal Amount, DateOnly Date, string? Notes, string? OperationId = null);
