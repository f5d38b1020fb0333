/*
 * Holds the editable inputs of an admin workspace as bindable properties for users, payments,
 * categories, applications, releases, feedback, screenshots, news, guest access and platform
 * settings. Most values are kept as raw strings, including counts, sizes, months and versions, so
 * the form holds exactly what was typed and nothing here parses or checks it. Each setter goes
 * through Set, which notifies listeners only on a real change. Guest access mode is the one place
 * with derived state: changing GuestAccessModeIndex also notifies the three Use flags computed
 * from it.
 */
namespace SoldaFen.Client.ViewModels;

public sealed class AdminWorkspaceForm : ObservableObject
{
    private string _userId = "";
    /// <summary>
    /// Numeric text fields start with text defaults such as "1" month, "0" sort order or "60"
    /// minutes, while an empty default like _amount or _maxActiveDevices starts the field blank
    /// rather than at zero.
    /// </summary>
    private string _months = "1";
    private string _amount = "";
    private string _currency = "CNY";
    private string _reference = "";
    private string _reason = "";
    private string _categoryName = "";
    private string _categoryParentId = "";
    private string _categorySortOrder = "0";
    private string _appKey = "";
    private string _appName = "";
    private string _appShortDescription = "";
    private string _appDescription = "";
    private string _appCategoryId = "";
    private string _releaseVersion = "";
    private string _entryExecutable = "";
    private string _packageObjectKey = "";
    private string _releaseSize = "";
    private string _releaseSha256 = "";
    private string _minLauncherVersion = "1.0.0";
    private string _releaseNotes = "";
    private string _adminComment = "";
    private string _rewardMonths = "";
    private string _screenshotIndex = "0";
    private string _overviewDescription = "";
    private string _newsTitle = "";
    private string _newsSummary = "";
    private bool _newsPublished;
    /// <summary>
    /// The class gives these integers no meaning of its own; it only stores them and notifies on
    /// change, with defaults of 0 here and 1 or 2 further down.
    /// </summary>
    private int _appContentType;
    private int _categoryContentType;
    private bool _guestAccessEnabled;
    private int _guestAccessModeIndex;
    /// <summary>
    /// A new form starts with FreeMode on and PaymentStatus set to "Confirmed" before the user
    /// touches anything.
    /// </summary>
    private bool _freeMode = true;
    private string _modeReason = "";
    private string _paymentStatus = "Confirmed";
    private string _guestDurationMinutes = "60";
    private string _guestStartsLocal = "";
    private string _guestExpiresLocal = "";
    private string _guestSessionMinutes = "60";
    private string _defaultSubscriptionMonths = "1";
    private string _minFeedbackRewardMonths = "1";
    private string _maxActiveDevices = "";
    private string _minimumLauncherVersion = "1.0.0";
    private int _appStatus = 1;
    private int _releaseChannel = 1;
    private int _licenseMode = 1;
    private int _feedbackStatus = 2;
    private int _registrationModeIndex;
    private bool _categoryVisible = true;
    private bool _appVisible = true;
    private bool _maintenanceMode;
    private bool _showShowcaseItems = true;
    private bool _showPublicReviews = true;
    /// <summary>
    /// Set compares with the default equality comparer, so for strings "CNY" and "cny" count as a
    /// change and raise PropertyChanged.
    /// </summary>
    public string PaymentStatus { get => _paymentStatus; set => Set(ref _paymentStatus, value); }
    public bool FreeMode { get => _freeMode; set => Set(ref _freeMode, value); }
    public string ModeReason { get => _modeReason; set => Set(ref _modeReason, value); }
    public int AppContentType { get => _appContentType; set => Set(ref _appContentType, value); }
    public int CategoryContentType { get => _categoryContentType; set => Set(ref _categoryContentType, value); }
    public bool ShowPublicReviews { get => _showPublicReviews; set => Set(ref _showPublicReviews, value); }
    public bool ShowShowcaseItems { get => _showShowcaseItems; set => Set(ref _showShowcaseItems, value); }
    public string UserId { get => _userId; set => Set(ref _userId, value); }
    public string Months { get => _months; set => Set(ref _months, value); }
    public string Amount { get => _amount; set => Set(ref _amount, value); }
    public string Currency { get => _currency; set => Set(ref _currency, value); }
    public string Reference { get => _reference; set => Set(ref _reference, value); }
    public string Reason { get => _reason; set => Set(ref _reason, value); }
    public string CategoryName { get => _categoryName; set => Set(ref _categoryName, value); }
    public string CategoryParentId { get => _categoryParentId; set => Set(ref _categoryParentId, value); }
    public string CategorySortOrder { get => _categorySortOrder; set => Set(ref _categorySortOrder, value); }
    public bool CategoryVisible { get => _categoryVisible; set => Set(ref _categoryVisible, value); }
    public string AppKey { get => _appKey; set => Set(ref _appKey, value); }
    public string AppName { get => _appName; set => Set(ref _appName, value); }
    public string AppShortDescription { get => _appShortDescription; set => Set(ref _appShortDescription, value); }
    public string AppDescription { get => _appDescription; set => Set(ref _appDescription, value); }
    public string AppCategoryId { get => _appCategoryId; set => Set(ref _appCategoryId, value); }
    public bool AppVisible { get => _appVisible; set => Set(ref _appVisible, value); }
    public int AppStatus { get => _appStatus; set => Set(ref _appStatus, value); }
    public string ReleaseVersion { get => _releaseVersion; set => Set(ref _releaseVersion, value); }
    public int ReleaseChannel { get => _releaseChannel; set => Set(ref _releaseChannel, value); }
    public int LicenseMode { get => _licenseMode; set => Set(ref _licenseMode, value); }
    public string EntryExecutable { get => _entryExecutable; set => Set(ref _entryExecutable, value); }
    public string PackageObjectKey { get => _packageObjectKey; set => Set(ref _packageObjectKey, value); }
    public string ReleaseSize { get => _releaseSize; set => Set(ref _releaseSize, value); }
    public string ReleaseSha256 { get => _releaseSha256; set => Set(ref _releaseSha256, value); }
    public string MinLauncherVersion { get => _minLauncherVersion; set => Set(ref _minLauncherVersion, value); }
    public string ReleaseNotes { get => _releaseNotes; set => Set(ref _releaseNotes, value); }
    public int FeedbackStatus { get => _feedbackStatus; set => Set(ref _feedbackStatus, value); }
    public string AdminComment { get => _adminComment; set => Set(ref _adminComment, value); }
    public string RewardMonths { get => _rewardMonths; set => Set(ref _rewardMonths, value); }
    public string ScreenshotIndex { get => _screenshotIndex; set => Set(ref _screenshotIndex, value); }
    public string OverviewDescription { get => _overviewDescription; set => Set(ref _overviewDescription, value); }
    public string NewsTitle { get => _newsTitle; set => Set(ref _newsTitle, value); }
    public string NewsSummary { get => _newsSummary; set => Set(ref _newsSummary, value); }
    public bool NewsPublished { get => _newsPublished; set => Set(ref _newsPublished, value); }
    public bool GuestAccessEnabled { get => _guestAccessEnabled; set => Set(ref _guestAccessEnabled, value); }
    /// <summary>
    /// Selects which guest time inputs apply, and the Use flags below are derived from it.
    /// </summary>
    public int GuestAccessModeIndex
    {
        get => _guestAccessModeIndex;
        set
        {
            // Set returns false when the value is unchanged, so the dependent flags are
            // re-notified only on a real change; without these Raise calls bound views would keep
            // stale flags, because the flags are computed and never stored.
            if (Set(ref _guestAccessModeIndex, value))
            {
                Raise(nameof(UseGuestDuration));
                Raise(nameof(UseGuestStart));
                Raise(nameof(UseGuestExpiry));
            }
        }
    }

    /// <summary>
    /// Index 0 turns on only the duration input, 1 turns on start and expiry, and 2 turns on only
    /// expiry; any other index, such as 3 or -1, turns all three off.
    /// </summary>
    public bool UseGuestDuration => GuestAccessModeIndex == 0;
    public bool UseGuestStart => GuestAccessModeIndex == 1;
    public bool UseGuestExpiry => GuestAccessModeIndex is 1 or 2;
    /// <summary>
    /// The guest time texts are kept even while the current mode hides them, so switching the mode
    /// back shows the earlier values again.
    /// </summary>
    public string GuestDurationMinutes { get => _guestDurationMinutes; set => Set(ref _guestDurationMinutes, value); }
    public string GuestStartsLocal { get => _guestStartsLocal; set => Set(ref _guestStartsLocal, value); }
    public string GuestExpiresLocal { get => _guestExpiresLocal; set => Set(ref _guestExpiresLocal, value); }
    public string GuestSessionMinutes { get => _guestSessionMinutes; set => Set(ref _guestSessionMinutes, value); }
    public string DefaultSubscriptionMonths { get => _defaultSubscriptionMonths; set => Set(ref _defaultSubscriptionMonths, value); }
    public string MinFeedbackRewardMonths { get => _minFeedbackRewardMonths; set => Set(ref _minFeedbackRewardMonths, value); }
    public string MaxActiveDevices { get => _maxActiveDevices; set => Set(ref _maxActiveDevices, value); }
    public string MinimumLauncherVersion { get => _minimumLauncherVersion; set => Set(ref _minimumLauncherVersion, value); }
    /// <summary>
    /// Unlike GuestAccessModeIndex, this index has no derived flags, so changing it notifies only
    /// itself.
    /// </summary>
    public int RegistrationModeIndex { get => _registrationModeIndex; set => Set(ref _registrationModeIndex, value); }
    public bool MaintenanceMode { get => _maintenanceMode; set => Set(ref _maintenanceMode, value); }
}
