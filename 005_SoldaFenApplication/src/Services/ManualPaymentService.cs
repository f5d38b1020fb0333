/*
 * Confirms a bank transfer that was received outside any payment provider and turns it into a
 * subscription extension for a user. The checks, the confirmed payment order, the extension
 * applied through SubscriptionService and the audit entry all run inside one data session
 * transaction. A caller-supplied idempotency key lets a repeated request return the earlier result
 * instead of recording a second payment.
 */
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Application.Services;

/// <summary>
/// Atomically records confirmed bank-transfer cash receipts.
/// </summary>
public sealed class ManualPaymentService(ISoldaFenDataSession data, IClock clock, SubscriptionService subscriptions)
{
    private readonly ISoldaFenDataSession _data = data;
    private readonly IClock _clock = clock;
    private readonly SubscriptionService _subscriptions = subscriptions;

    public Task<SubscriptionResponse> ConfirmBankTransferAsync(
        Guid operatorId,
        BankTransferConfirmRequest request,
        CancellationToken cancellationToken = default)
    {
        // The lambda receives its own token from ExecuteInTransactionAsync, and the steps below
        // use that ct rather than cancellationToken.
        return _data.ExecuteInTransactionAsync(async ct =>
        {
            var admin = _data.Users.SingleOrDefault(x => x.Id == operatorId)
                ?? throw new ForbiddenException("Operator not found.");
            if (admin.Status != UserStatus.Active || admin.PermissionLevel is not PermissionLevel.Admin and not PermissionLevel.SuperAdmin)
            {
                throw new ForbiddenException("Active Admin permission required.");
            }
            // Months must be 1 to 120, the amount positive, the currency exactly three characters,
            // the idempotency key non-blank and at most 128 characters, and the bank reference
            // non-blank.
            if (request.Months is < 1 or > 120 || request.Amount <= 0 || string.IsNullOrWhiteSpace(request.Currency) ||
                request.Currency.Length != 3 || string.IsNullOrWhiteSpace(request.IdempotencyKey) ||
                request.IdempotencyKey.Length > 128 || string.IsNullOrWhiteSpace(request.BankReference))
            {
                throw new ValidationException("Invalid bank transfer details.");
            }
            var duplicate = _data.PaymentOrders.SingleOrDefault(x => x.IdempotencyKey == request.IdempotencyKey);
            if (duplicate is not null)
            {
                // A reused key is accepted only when every stored field matches this request, so
                // the same key with, say, a different amount is a conflict rather than a second
                // payment.
                if (duplicate.BusinessType != PaymentBusinessType.Subscription || duplicate.UserId != request.UserId ||
                    duplicate.Provider != PaymentProviderType.BankTransfer || duplicate.Months != request.Months ||
                    duplicate.Amount != request.Amount || duplicate.Currency != request.Currency ||
                    duplicate.ProviderReference != request.BankReference)
                {
                    throw new ConflictException("Idempotency key was already used for a different payment operation.");
                }
                // A matching replay returns the ledger entry linked to the first order, and Single
                // throws unless exactly one such entry exists. This path runs before the mode and
                // user checks, so a replay still succeeds after either of those changes.
                var existingEntry = _data.SubscriptionLedger.Single(x => x.RelatedOrderId == duplicate.Id);
                return new SubscriptionResponse(existingEntry.UserId, existingEntry.NewExpiresAtUtc, true);
            }
            if (new EntitlementService(_data, _clock).GetMode().Mode != "Subscription")
            {
                throw new ConflictException("Subscription purchases are unavailable in Free mode.");
            }
            var user = _data.Users.SingleOrDefault(x => x.Id == request.UserId)
                ?? throw new NotFoundException("User not found.");
            var now = _clock.UtcNow.ToUniversalTime();
            // The order is created already confirmed with the bank reference. Its Id is passed to
            // ApplyExtensionAsync so the ledger entry links back to it, which the replay lookup
            // above relies on.
            var order = new PaymentOrder(user.Id, PaymentProviderType.BankTransfer, request.Months, request.Amount, request.Currency, request.IdempotencyKey, now);
            order.Confirm(request.BankReference, now);
            _data.Add(order);
            var subscription = await _subscriptions.ApplyExtensionAsync(
                operatorId, user.Id, request.Months, SubscriptionLedgerType.BankTransfer,
                request.IdempotencyKey, request.Reason, order.Id, null, ct);
            _data.Add(new AdminAuditLog(
                operatorId,
                "BankTransferConfirmed",
                nameof(PaymentOrder),
                order.Id.ToString(),
                null,
                request.BankReference,
                request.Reason,
                now));
            await _data.SaveChangesAsync(ct);
            return subscription;
        }, cancellationToken);
    }
}
