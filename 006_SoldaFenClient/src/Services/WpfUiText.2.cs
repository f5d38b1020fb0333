using System.Windows;
using SoldaFen.Common;

namespace SoldaFen.Client.Services;

/// <summary>
/// Maps each interface resource key to its English text. Apply writes the chosen language's version
/// into the application's resources under the same key.
/// </summary>
internal static class WpfUiText
{
    /// <summary>
    /// The English value, not the key, is what goes to UiLanguage.Text. Entries with identical
    /// English text therefore translate identically even under different keys, for example the two
    /// "Currency", "Reason" and "Bank transfer" entries. Entries are added through the indexer, so
    /// a repeated key does not throw; the later value silently replaces the earlier one. Keep every
    /// key unique. Values are shown as they are, including the "\n\n" paragraph breaks in the
    /// Starlight introduction and the numeric codes listed inside the status, license and channel
    /// labels. The guest duration range must agree with the 30-day limit stated in the time hint:
    /// 30 × 24 × 60 = 43200 minutes.
    /// </summary>
    static readonly Dictionary<string, string> Keys = new()
    {
        ["UiText.Admin.UserSearch"]="Search by username", ["UiText.Admin.Search"]="Search", ["UiText.Admin.ReleaseProject"]="Select a software project", ["UiText.Account.RegistrationMode"]="Public registration method", ["UiText.Account.RegistrationClosed"]="Closed", ["UiText.Account.RegistrationEmail"]="Verify email", ["UiText.Account.RegistrationPassword"]="Username and password", ["UiText.Starlight.Title"]="Myth Starlight", ["UiText.Starlight.English"]="MYTH STARLIGHT", ["UiText.Starlight.Tagline"]="Let every idea shine.", ["UiText.Starlight.Voluntary"]="Free to use. Voluntary to support.", ["UiText.Starlight.Ideas"]="Help bring more ideas to life.", ["UiText.Starlight.Open"]="Light a Star →", ["UiText.Starlight.NoImpact"]="Entirely voluntary · No impact on software access", ["UiText.Starlight.Collapse"]="Collapse Starlight", ["UiText.Starlight.Expand"]="Expand Starlight", ["UiText.Starlight.Back"]="← Back", ["UiText.Starlight.Introduction"]="Myth began with a love of making things. We want more people to be able to use good software, practical tools, and playful ideas.\n\nIf Myth has brought you help, inspiration, or joy, you can choose to support its continued development through Starlight. Every contribution is a star. Supporting Myth is entirely voluntary and does not affect access to its software.", ["UiText.Starlight.Channels"]="Ways to support", ["UiText.Starlight.Loading"]="Loading Starlight…", ["UiText.Starlight.Unavailable"]="Current payment details could not be confirmed. Please try again later.", ["UiText.Starlight.Unconfigured"]="No verified QR image is available.", ["UiText.Starlight.Alipay"]="Alipay", ["UiText.Starlight.Wechat"]="WeChat Pay", ["UiText.Starlight.ScanAlipay"]="Scan this code with Alipay to support Myth.", ["UiText.Starlight.ScanWechat"]="Scan this code with WeChat to support Myth.", ["UiText.Starlight.BankTransfer"]="Bank transfer", ["UiText.Starlight.TestBank"]="Test details · do not transfer", ["UiText.Starlight.Recipient"]="Recipient details", ["UiText.Starlight.Bank"]="Bank name", ["UiText.Starlight.Account"]="Bank account", ["UiText.Starlight.Branch"]="Bank branch", ["UiText.Starlight.TransferNote"]="Transfer note", ["UiText.Starlight.Copy"]="Copy", ["UiText.Starlight.Copied"]="Copied to clipboard.", ["UiText.Starlight.CopyFailed"]="The clipboard is busy. Try again.", ["UiText.Starlight.Thanks"]="Thank you for your understanding and support. May every idea worth making find its starlight.", ["UiText.Starlight.Orders"]="My donations", ["UiText.Starlight.SuggestedAmounts"]="Suggested donation amounts", ["UiText.Starlight.DonationNotice"]="Donations are entirely voluntary. Due to technical limitations, completed donations cannot be refunded through SoldaFen. Please confirm the recipient and amount before paying.", ["UiText.Starlight.ScanToDonate"]="Donate by QR code", ["UiText.Starlight.HistoryDetail"]="Only donations recorded against your SoldaFen account appear here. Direct transfers do not appear automatically.", ["UiText.Starlight.NoHistory"]="You have no recorded donations.", ["UiText.Starlight.HistoryUnavailable"]="Donation history is currently unavailable.", ["UiText.Starlight.ShowHistory"]="Show donation history to signed-in users", ["UiText.Starlight.SaveHistory"]="Save donation history visibility", ["UiText.Starlight.AdminTitle"]="Starlight management", ["UiText.Starlight.PanelHeading"]="Sign-in panel", ["UiText.Starlight.PanelEnabled"]="Show Starlight at sign-in", ["UiText.Starlight.DefaultExpanded"]="Expand by default", ["UiText.Starlight.AllowCollapse"]="Allow collapse", ["UiText.Starlight.Remember"]="Remember local preference", ["UiText.Starlight.ShowBank"]="Show bank transfer", ["UiText.Starlight.Refresh"]="Reload settings", ["UiText.Starlight.Preview"]="Preview public page", ["UiText.Starlight.Save"]="Save Starlight settings", ["UiText.Starlight.Upload"]="Upload or replace PNG", ["UiText.Handoff.Scan"]="Scan AppFolder candidates", ["UiText.Handoff.Apply"]="Fill selected candidate drafts", ["UiText.Handoff.Upload"]="Upload candidate images", ["UiText.Handoff.Export"]="Export saved product for packager", ["UiText.Handoff.Language"]="Product text language (host stores one language)", ["UiText.Account.Register"]="Create account",
        ["UiText.Account.Forgot"]="Forgot password?",
        ["UiText.Account.Security"]="Account security",
        ["UiText.Window.Minimize"]="Minimize", ["UiText.Window.Close"]="Close",
        ["UiText.Software.Uninstall"]="Uninstall", ["UiText.Account.CreateUsers"]="Create accounts", ["UiText.Showcase.Only"]="Showcase only - no download or launch", ["UiText.Showcase.Retry"]="Retry", ["UiText.Showcase.CategoryType"]="Category type", ["UiText.Showcase.ProjectType"]="Project type (fixed after creation)", ["UiText.Showcase.Instructions"]="For showcase projects: save a draft, upload HTML or a ZIP with index.html at its root, preview, then publish.", ["UiText.Showcase.Upload"]="Upload and validate web page", ["UiText.Showcase.Validated"]="Validated web page uploaded", ["UiText.Showcase.Preview"]="Preview web page", ["UiText.Showcase.Delete"]="Delete project", ["UiText.Showcase.Show"]="Show showcase projects",["UiText.Mode.Free"]="Enable Free mode",["UiText.Mode.Explanation"]="This setting controls Hub access and the payment page. Free pauses subscription time and shows voluntary contributions; Subscription resumes time and monthly purchases. Guests may browse only.",["UiText.Mode.Reason"]="Reason",["UiText.Mode.Save"]="Save platform mode",["UiText.Payment.Open"]="Account and payments",["UiText.Payment.Evidence"]="Verified payment/refund evidence",["UiText.Payment.Verify"]="Verify selected payment",["UiText.Payment.Currency"]="Currency",["UiText.Payment.Amount"]="Integer amount",["UiText.Payment.Months"]="Subscription months",["UiText.Payment.Create"]="Create pending order",

        ["UiText.Options"]="Options", ["UiText.Theme"]="Appearance", ["UiText.Overview.LatestNews"]="Latest news",["UiText.Overview.Software"]="Published projects",["UiText.Overview.NoNews"]="No news has been published yet.",["UiText.Overview.NoSoftware"]="No projects have been published yet.",["UiText.Overview.Manage"]="Overview content",["UiText.Overview.Description"]="SoldaFen description",["UiText.Overview.SaveDescription"]="Save description",["UiText.Overview.NewsEditor"]="News editor",["UiText.Overview.NewsTitle"]="News title",["UiText.Overview.NewsSummary"]="News summary",["UiText.Overview.Published"]="Published",["UiText.Overview.NewNews"]="New news",["UiText.Overview.SaveNews"]="Save news",["UiText.Overview.Security"]="Security verification",["UiText.Overview.SecurityTitle"]="System owner console verification",["UiText.Overview.SecurityDisabled"]="Authenticator verification is currently disabled. No console action requires a code.",["UiText.Overview.AuthenticatorCode"]="Authenticator code",["UiText.Overview.Verify"]="Verify",["UiText.GuestAccess.Tab"]="Guest access",["UiText.GuestAccess.Title"]="Temporary guest software access",["UiText.GuestAccess.Explanation"]="Off by default. When you explicitly enable it, guests may download and launch published software only during the selected time. Closing it revokes guest sessions immediately.",["UiText.GuestAccess.Enable"]="Allow guests to download and launch software",["UiText.GuestAccess.Active"]="Guest access is active now.",["UiText.GuestAccess.Inactive"]="Guest access is not active now.",["UiText.GuestAccess.Mode"]="Authorization time",["UiText.GuestAccess.DurationMode"]="Duration from saving",["UiText.GuestAccess.WindowMode"]="Start and end time",["UiText.GuestAccess.UntilMode"]="Until a chosen expiry",["UiText.GuestAccess.Duration"]="Duration (minutes, 5–43200)",["UiText.GuestAccess.Start"]="Start (local time)",["UiText.GuestAccess.Expiry"]="Expiry (local time)",["UiText.GuestAccess.TimeHint"]="Use yyyy-MM-dd HH:mm. Duration starts when saved; an expiry without a start also starts when saved. The maximum grant is 30 days.",["UiText.GuestAccess.Save"]="Save guest access",
        ["UiText.Dashboard.Users"]="Users:", ["UiText.Dashboard.ActiveSubscriptions"]="Active subscriptions:", ["UiText.Dashboard.Applications"]="Applications:", ["UiText.Dashboard.PublishedReleases"]="Published releases:", ["UiText.Dashboard.PendingFeedback"]="Pending feedback:", ["UiText.Dashboard.Reviews"]="Reviews:",
        ["UiText.Dashboard.PendingPayments"]="Pending payments:", ["UiText.Feedback.Status"]="Status:", ["UiText.Feedback.Images"]="Images:",
        
        ["UiText.00c177c3d002"]="Revoke Admin",
        ["UiText.02fb65f2f4bd"]="Delete screenshot",
        ["UiText.09ca7551b3e9"]="Months",
        ["UiText.09f2555affe7"]="Upload icon",
        ["UiText.0bb9a36c3e11"]="Save application",
        ["UiText.0e9161011702"]="Refresh",
        ["UiText.1254829bd999"]="Release notes",
        ["UiText.13196c387895"]="My feedback",
        ["UiText.16a4eec87d6f"]="Manual bank transfer confirmation",
        ["UiText.16a9177006aa"]="Installed version",
        ["UiText.18fdd549b2ed"]="New",
        ["UiText.1a6f7cae06cc"]="Releases",
        ["UiText.1a85257262e4"]="New application",
        ["UiText.1ab1e121c0df"]="New category",
        ["UiText.1cb01bae2cd8"]="Continue as guest",
        ["UiText.1e322b6f5b74"]="Maintenance mode",
        ["UiText.1ff57a29d7c9"]="Next",
        ["UiText.2603a50185dc"]="Status (2 review / 3 accepted / 4 partial / 5 rejected / 6 closed)",
        ["UiText.28c19275eeb9"]="Choose an application on the left. If the list is empty, an administrator needs to publish one first.",
        ["UiText.292c06f0045a"]="Category",
        ["UiText.2da815fe5691"]="Confirm transfer",
        ["UiText.34005db946f5"]="Save review / reward",
        ["UiText.376c31152d07"]="Upload cover",
        ["UiText.3a6366ccda82"]="Enable / disable",
        ["UiText.3ac1a9ec4fa7"]="Currency",
        ["UiText.3c9b30285f90"]="Sort order",
        ["UiText.3de100106dd4"]="Save draft",
        ["UiText.4414e31f82ca"]="Status (1 draft / 2 published / 3 disabled)",
        ["UiText.45989de49fb7"]="Details",
        ["UiText.47031aba2c70"]="Object key",
        ["UiText.48f0d3d397d4"]="Sign out",
        ["UiText.4999c6c6c7ba"]="Subscription",
        ["UiText.49e96d7cdf58"]="Amount",
        ["UiText.4a101ec79a35"]="Submit feedback",
        ["UiText.4b005d6f4811"]="Catalog images (PNG/JPEG, max 5 MB; up to 6 screenshots)",
        ["UiText.4cf81621db77"]="Release metadata",
        ["UiText.526e0087cc3f"]="Description",
        ["UiText.52c3ad904c19"]="Add image to selected feedback",
        ["UiText.5bbc805b9a2e"]="Upload package",
        ["UiText.5ccca995b6e3"]="No software selected",
        ["UiText.5f2622bae3fc"]="Save category",
        ["UiText.632e1c583941"]="Payments",
        ["UiText.67b696468610"]="Dashboard",
        ["UiText.68548b47e72e"]="Your rating",
        ["UiText.6b0cc904d081"]="Users",
        ["UiText.6c0aa99d7b6a"]="Reward months (optional)",
        ["UiText.6fae0d4ad3b1"]="Available version",
        ["UiText.74a883a037bc"]="Settings",
        ["UiText.78b7d0379d5e"]="Grant",
        ["UiText.7967e089a7b9"]="User ID",
        ["UiText.796aecd3d1a2"]="Short description",
        ["UiText.79b50e3f2879"]="Sign in with your account to use software. Guests can browse the public catalog.",
        ["UiText.Reviews.Average"]="Average rating",
        ["UiText.Reviews.ShowPublic"]="Show public ratings and reviews",
        ["UiText.Reviews.NoReviews"]="No reviews yet.",
        ["UiText.Reviews.Rating"]="Rating out of 10",
        ["UiText.Reviews.Time"]="Review date",
        ["UiText.Admin.Comment"]="AdminComment",
        ["UiText.Reviews.Hidden"]="Hidden",
        ["UiText.Gallery.Title"]="Screenshots",
        ["UiText.Gallery.Placeholder"]="Screenshot pending",
        ["UiText.Gallery.Preview"]="Enlarge screenshot",
        ["UiText.Gallery.UploadHint"]="Screenshots (3 recommended, up to 10)",
        ["UiText.7c94b43111b5"]="Minimum feedback reward months",
        ["UiText.7e63a6333ee8"]="Appoint Admin",
        ["UiText.7e8cd2056da7"]="Title",
        ["UiText.7f3a3b142814"]="Save settings",
        ["UiText.803eeac67b8f"]="Package size (bytes)",
        ["UiText.8235980b80ad"]="Send feedback",
        ["UiText.8411f5abb4c7"]="Visible",
        ["UiText.84cb7871b741"]="Reviews",
        ["UiText.859390eb495b"]="Publish",
        ["UiText.8dcc1c023dc7"]="Screenshot index to remove (0-based)",
        ["UiText.931f703d1509"]="Roll back",
        ["UiText.9b3289a385a5"]="Software",
        ["UiText.9df1409d8284"]="Load ledger",
        ["UiText.a25b2147268a"]="Category ID",
        ["UiText.a3a5857198ca"]="User ID (shared with Subscription)",
        ["UiText.a57b08a480b8"]="Previous",
        ["UiText.a929e4f3aaaa"]="Select ZIP + fill metadata",
        ["UiText.aac77df34720"]="Feedback",
        ["UiText.acbd4f110409"]="Global settings (system owner edits only)",
        ["UiText.b7e3e4aa4257"]="Disable",
        ["UiText.bb6aea287396"]="Audit",
        ["UiText.bb970d4d1e40"]="Default subscription months (reserved; no automatic grant)",
        ["UiText.bfd402b2f6f3"]="Sign in",
        ["UiText.c3458bee4d18"]="Bank reference",
        ["UiText.c44f2ccc0ce5"]="Hide / restore selected",
        ["UiText.c59dae8cbb36"]="Admin Workspace",
        ["UiText.ccf56ef5db0b"]="Launch",
        ["UiText.d22cc27f5981"]="Grant subscription",
        ["UiText.d4b1ea5708dd"]="Overview",
        ["UiText.d4e3b93dab22"]="Registration enabled",
        ["UiText.d54f9e846da0"]="License mode (1 Subscription / 2 Standalone / 3 Perpetual / 4 Free / 5 Development)",
        ["UiText.d5612d6d9eb1"]="Sign in to SoldaFen",
        ["UiText.d69d587c8165"]="Bank transfer",
        ["UiText.db24bd66eb6c"]="Minimum launcher version (reserved global policy)",
        ["UiText.dcd1d5223f73"]="Name",
        ["UiText.dce092380bdb"]="Entry executable",
        ["UiText.dce91db24994"]="Maximum active devices (reserved; blank = unlimited)",
        ["UiText.dd167905de0d"]="Version",
        ["UiText.ddaa8940385e"]="Channel (1 Hub / 2 Standalone / 3 Enterprise / 4 Internal)",
        ["UiText.e15fcda80592"]="Import AppFolder JSON",
        ["UiText.e2d0a54968ea"]="Delete",
        ["UiText.e3b89e9d33f8"]="Username",
        ["UiText.e5a490bf2c3e"]="Save review",
        ["UiText.e7ad522ea327"]="Application",
        ["UiText.e7cf3ef4f17c"]="Password",
        ["UiText.e9ba76956424"]="App key",
        ["UiText.ec31f8a1e7bd"]="Guest session minutes",
        ["UiText.ee9ad13c41d9"]="Parent category ID (optional)",
        ["UiText.ef61c03bbcda"]="Add screenshot",
        ["UiText.f7070d5c7b41"]="Minimum launcher version",
        ["UiText.f81ab834de5f"]="Reason",
        ["UiText.fae75018276a"]="Refresh catalog",
        ["UiText.fb60c94b4ff4"]="Load releases for selected application",
        ["UiText.fcc809e06a2d"]="SoldaFen Admin Workspace"
    };

    /// <summary>
    /// Every listed key is rewritten on each call, so calling this again after a language change
    /// replaces all of these texts. Resource keys not in the table are left as they are.
    /// </summary>
    public static void Apply(string language)
    {
        // Application.Current is null when no WPF Application object exists in the process. In
        // that case there is nothing to write into.
        var resources = System.Windows.Application.Current?.Resources;
        if (resources is null) return;
        // The indexer adds a missing key or replaces an existing one. Elements that use
        // DynamicResource pick up the new value at once. StaticResource lookups that have already
        // resolved keep the old text.
        foreach (var (key,english) in Keys) resources[key]=UiLanguage.Text(english,language);
    }
}
