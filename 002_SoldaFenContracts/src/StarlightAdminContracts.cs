/*
 * Records for donation-channel settings: an admin request with a revision and recipients, and a
 * public channel view that StarlightAdminSettings pairs with it as a preview.
 */
namespace SoldaFen.Contracts;

public sealed record StarlightPublicChannels(
    StarlightQrChannel Alipay,
    StarlightQrChannel Wechat,
    StarlightBankDetails Bank)
{
    /// <summary>
    /// Defaults to true, so history shows unless an initializer sets it to false.
    /// </summary>
    public bool ShowDonationHistory { get; init; } = true;
}

public sealed record DonationHistorySettings(long Revision, bool Visible);

public sealed record StarlightSettingsRequest(
    long Revision,
    StarlightPanelSettings Panel,
    string AlipayRecipient,
    string WechatRecipient,
    bool ShowBank,
    StarlightBankDetails Bank);

public sealed record StarlightAdminSettings(StarlightSettingsRequest Settings, StarlightPublicChannels Preview);
