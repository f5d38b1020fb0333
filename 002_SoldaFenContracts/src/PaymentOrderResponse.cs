/*
 * Immutable record returning a payment order's id, type and status text, decimal amount, currency
 * and months.
 */
namespace SoldaFen.Contracts;

public sealed record PaymentOrderResponse(
    Guid Id,
    string BusinessType,
    string Status,
    decimal Amount,
    string Currency,
    int Months);
