/*
 * Immutable record describing one payment for admin views; BusinessType is "Subscription" unless a
 * caller passes another value.
 */
namespace SoldaFen.Contracts;

public sealed record AdminPaymentResponse(
    Guid Id,
    Guid UserId,
    string Provider,
    int Months,
    decimal Amount,
    string Currency,
    string Status,
    string ProviderReference,
    DateTimeOffset CreatedAtUtc,
    string BusinessType = "Subscription");
