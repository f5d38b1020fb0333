/*
 * Supplies the localized title, body and consent text for a voluntary contribution notice, and
 * checks or suggests contribution amounts per currency. The three text methods pass the language
 * through UiLanguage.Normalize first, so short codes such as "en" select the full-tag arm and
 * unrecognized codes fall to the default language. ValidAmount and Presets take the currency code
 * as given, with no normalization.
 */
namespace SoldaFen.Common;

public static class DonationNotice
{
    /// <summary>
    /// A const, so other assemblies that reference it copy this value in when they are compiled.
    /// </summary>
    public const string Version = "2026-10-13-v1.1";

    /// <summary>
    /// Normalize turns unknown codes into the default "zh-CN", so the discard arm serves Chinese
    /// and every unrecognized language.
    /// </summary>
    public static string Title(string language) => UiLanguage.Normalize(language) switch
    {
        "en-US" => "SoldaFen Voluntary Contribution Notice",
        "ja-JP" => "SoldaFen 任意寄付に関するご案内",
        _ => "SoldaFen 自愿捐赠说明"
    };

    public static string Body(string language) => UiLanguage.Normalize(language) switch
    {
        "en-US" =>
            "Thank you for supporting SoldaFen! Contributions are entirely voluntary and help support ongoing development and maintenance. They are not purchases, investments, or subscription payments and do not provide additional access or benefits. Please check the amount before paying. Completed contributions are generally final and non-refundable, except where required by law or for unauthorized or erroneous transactions. Contributions are not required to use SoldaFen during its free-access period. We sincerely appreciate your support!",
        "ja-JP" =>
            "SoldaFen へのご支援、誠にありがとうございます。寄付は完全に任意であり、プロジェクトの継続的な開発・維持に活用されます。商品・サービスの購入、投資、サブスクリプション料金には該当せず、追加の利用権や特典は発生しません。金額をご確認のうえ、お手続きください。完了した寄付は原則として取り消し・返金できません。ただし、法令上必要な場合、不正な決済や取引上の誤りがあった場合を除きます。無料公開期間中のご利用に寄付は必要ありません。温かいご支援に心より感謝申し上げます。",
        _ =>
            "感谢您支持 SoldaFen！捐赠完全出于个人自愿，用于支持项目的持续开发与维护，不属于商品或服务购买、商业投资或订阅付款，也不提供额外使用权益。请确认金额后再付款。捐赠完成后原则上不可撤销或退款；法律另有规定、未经授权的支付或交易错误除外。不论是否捐赠，您在免费开放期间均可正常使用 SoldaFen。感谢您的理解与支持！"
    };

    public static string Consent(string language) => UiLanguage.Normalize(language) switch
    {
        "en-US" => "I have read and understood the voluntary contribution notice and understand that contributions are generally non-refundable.",
        "ja-JP" => "任意寄付のご案内を読み、理解しました。寄付は原則として返金できないことを確認しました。",
        _ => "我已阅读并理解自愿捐赠说明，知悉捐赠原则上不可退款。"
    };

    /// <summary>
    /// Only whole amounts pass: 5.5 truncates to 5 and fails, while 99 USD passes and 100 USD
    /// fails. Currency matching is exact and case-sensitive, so "usd" or any other code is
    /// rejected.
    /// </summary>
    public static bool ValidAmount(string currency, decimal amount) =>
        amount == decimal.Truncate(amount) && currency switch
        {
            "CNY" => amount >= 1 && amount <= 999,
            "USD" => amount >= 1 && amount <= 99,
            "JPY" => amount >= 100 && amount <= 19999,
            _ => false
        };

    /// <summary>
    /// Each list stays inside ValidAmount's range for its currency. Unknown codes get the CNY list
    /// here, but ValidAmount still rejects them for that code. A new array is built on every call.
    /// </summary>
    public static int[] Presets(string currency) => currency switch
    {
        "USD" => new[] { 1, 5, 10, 20, 50, 99 },
        "JPY" => new[] { 100, 500, 1000, 5000, 10000, 19999 },
        _ => new[] { 1, 10, 50, 100, 500, 999 }
    };
}
