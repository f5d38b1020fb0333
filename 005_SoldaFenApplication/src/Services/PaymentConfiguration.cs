/*
 * Holds payment settings: an optional monthly price, a placeholder flag that starts true,
 * recipient and correction-contact texts, CNY as default currency and no channels.
 */
using SoldaFen.Contracts;

namespace SoldaFen.Application.Services;

public sealed class PaymentConfiguration
{
    public decimal? MonthlyPrice { get; set; }
    public bool IsPlaceholder { get; set; } = true;
    public string Recipient { get; set; } = "待填写收款主体";
    public string CorrectionContact { get; set; } = "待填写纠错/退款联系方式";
    public string SubscriptionCurrency { get; set; } = "CNY";
    public PaymentChannelResponse[] Channels { get; set; } = Array.Empty<PaymentChannelResponse>();
}
