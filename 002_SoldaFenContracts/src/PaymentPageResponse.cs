/*
 * Record bundling a payment page's terms, recipient, price and channels; IsPlaceholder defaults to
 * true unless passed.
 */
namespace SoldaFen.Contracts;

public sealed record PaymentPageResponse(
    PlatformModeResponse Platform,
    string TermsVersion,
    string Recipient,
    string CorrectionContact,
    decimal? MonthlyPrice,
    string SubscriptionCurrency,
    IReadOnlyList<PaymentChannelResponse> Channels,
    bool IsPlaceholder = true);
