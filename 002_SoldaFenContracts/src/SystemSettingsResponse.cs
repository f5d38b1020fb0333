/*
 * Immutable record of system settings: positional values set at construction, plus init-only
 * properties that callers may omit.
 */
namespace SoldaFen.Contracts;

public sealed record SystemSettingsResponse(
    int GuestSessionMinutes,
    int DefaultSubscriptionMonths,
    int MinFeedbackRewardMonths,
    int? MaxActiveDevices,
    string MinimumLauncherVersion,
    bool RegistrationEnabled,
    bool MaintenanceMode)
{
    /// <summary>
    /// Both display flags default to true when an initializer leaves them out.
    /// </summary>
    public bool ShowShowcaseItems { get; init; } = true;
    public bool ShowPublicReviews { get; init; } = true;
    /// <summary>
    /// Stays null unless set; the revision defaults to zero.
    /// </summary>
    public PublicRegistrationMode? RegistrationMode { get; init; }
    public long RegistrationRevision { get; init; }
}
