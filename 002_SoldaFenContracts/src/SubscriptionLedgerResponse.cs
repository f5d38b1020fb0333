/*
 * Positional record that carries one ledger entry's expiry change, idempotency key, timestamps and
 * optional reason.
 */
namespace SoldaFen.Contracts;

public sealed record SubscriptionLedgerResponse(
    Guid Id,
    string Type,
    int? DeltaMonths,
    DateTimeOffset? OldExpiresAtUtc,
    DateTimeOffset NewExpiresAtUtc,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    string? Reason
);
