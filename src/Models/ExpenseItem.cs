/*
 * Immutable expense with a decimal amount and date; notes and receipt URL may be null.
 */
namespace VelteTec.Mobile.Models;

public sealed record ExpenseItem(Guid Id, string Category, decimal Amount, DateOnly Date, string? Notes, string? ReceiptUrl);
