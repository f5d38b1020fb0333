namespace SoldaFen.Common
{
    /// <summary>
    /// Normalize returns DefaultLanguage for any unknown input, so it sets the fallback language.
    /// Const values are compiled into callers, which must be rebuilt after a change.
    /// </summary>
    public static class SoldaFenControl
    {
        /// <summary>
        /// Display title used for the current machine owner.
        /// </summary>
        public const string SystemOwnerDisplayName = "系统主人";

        /// <summary>
        /// Disabled by default.
        /// </summary>
        public const bool EnableOwnerConsoleVerification = false;

        /// <summary>
        /// Default user interface language.
        /// Chinese is the default UI language; English and Japanese are also supported.
        /// </summary>
        public static readonly string DefaultLanguage = "zh-CN";

        /// <summary>
        /// Supported user interface languages.
        /// </summary>
        public static readonly string[] SupportedLanguages = new[] { "zh-CN", "en-US", "ja-JP" };

        /// <summary>
        /// Disabled by default.
        /// </summary>
        public static readonly bool EnablePaymentSystem = false;
    }
}
