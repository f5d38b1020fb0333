/*
 * Request and response records for admin subscription changes; every request carries an
 * idempotency key and a reason.
 */
namespace SoldaFen.Contracts;

public sealed record ExtendSubscriptionRequest(Guid UserId, int Months, string IdempotencyKey, string Reason);

/// <summary>
/// Same fields as an extension, plus the payment amount, currency and bank reference.
/// </summary>
public sealed record BankTransferConfirmRequest(Guid UserId, int Months, decimal Amount, string Currency, string IdempotencyKey, string BankReference, string Reason);

public sealed record SubscriptionResponse(Guid UserId, DateTimeOffset ExpiresAtUtc, bool WasIdempotent);
