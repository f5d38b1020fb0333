/*
 * Record carrying a subscription order's month count, provider, idempotency key and mode version.
 */
namespace SoldaFen.Contracts;

public sealed record SubscriptionOrderRequest(
    int Months,
    int Provider,
    string IdempotencyKey,
    long ModeVersion);
