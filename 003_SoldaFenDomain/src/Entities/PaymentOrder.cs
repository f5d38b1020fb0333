/*
 * Tracks one payment request, which starts as Pending and carries the user, provider, month count,
 * amount, currency and idempotency key. Confirm moves it to Confirmed and records the provider's
 * reference, while SetStatus changes the status alone. SetDonation marks the order as a donation
 * and records the terms version and the consent time.
 */
using SoldaFen.Domain.Enums;

namespace SoldaFen.Domain.Entities;

public sealed class PaymentOrder : EntityBase
{
    private PaymentOrder() { }

    public PaymentOrder(Guid userId, PaymentProviderType provider, int months,
        decimal amount, string currency, string idempotencyKey, DateTimeOffset now)
    {
        UserId = userId; Provider = provider; Months = months; Amount = amount;
        Currency = currency; IdempotencyKey = idempotencyKey;
        Status = PaymentOrderStatus.Pending;
        CreatedAtUtc = now; UpdatedAtUtc = now;
    }

    public Guid UserId { get; private set; }
    public PaymentProviderType Provider { get; private set; }
    public int Months { get; private set; }
    /// <summary>
    /// Stays Subscription, the enum's zero value, until SetDonation runs.
    /// </summary>
    public PaymentBusinessType BusinessType { get; private set; }
    public string? TermsVersion { get; private set; }
    public DateTimeOffset? ConsentAtUtc { get; private set; }
    public decimal Amount { get; private set; }
    /// <summary>
    /// This default matters only for instances not built by the public constructor, which always
    /// sets Currency.
    /// </summary>
    public string Currency { get; private set; } = "CNY";
    public string IdempotencyKey { get; private set; } = string.Empty;
    public PaymentOrderStatus Status { get; private set; }
    public string? ProviderReference { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    internal void Confirm(string providerReference, DateTimeOffset now)
    {
        Status = PaymentOrderStatus.Confirmed;
        ProviderReference = providerReference;
        UpdatedAtUtc = now;
    }

    internal void SetDonation(string termsVersion, DateTimeOffset now)
    {
        BusinessType = PaymentBusinessType.Donation;
        TermsVersion = termsVersion;
        ConsentAtUtc = now;
    }

    internal void SetStatus(PaymentOrderStatus status, DateTimeOffset now)
    {
        Status = status;
        UpdatedAtUtc = now;
    }
}
