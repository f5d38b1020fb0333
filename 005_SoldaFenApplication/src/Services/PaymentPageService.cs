using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Common;
using SoldaFen.Contracts;

namespace SoldaFen.Application.Services;

/// <summary>
/// Builds the payment page from the configured channels and refuses orders while the configuration
/// is a placeholder or names no channel for the provider and currency.
/// </summary>
public sealed class PaymentPageService(ISoldaFenDataSession data, IClock clock, PaymentConfiguration configuration)
{
    public PaymentPageResponse Get() => new(new EntitlementService(data, clock).GetMode(), DonationNotice.Version,
        configuration.Recipient, configuration.CorrectionContact, configuration.MonthlyPrice,
        configuration.SubscriptionCurrency, configuration.Channels, configuration.IsPlaceholder);

    public void RequireChannel(int provider, string currency)
    {
        if (configuration.IsPlaceholder)
            throw new ConflictException("Payment configuration is a placeholder. No payment order can be created.");
        if (!configuration.Channels.Any(x => x.Provider == provider && x.Currency == currency))
            throw new ValidationException("Payment channel is not available.");
    }
}
