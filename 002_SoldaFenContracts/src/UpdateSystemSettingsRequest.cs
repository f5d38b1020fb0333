/*
 * Immutable record carrying system settings to update; positional values must be given at
 * construction, while the nullable init-only properties below may be left unset.
 */
namespace SoldaFen.Contracts;

public sealed record UpdateSystemSettingsRequest(
    int GuestSessionMinutes,
    int DefaultSubscriptionMonths,
    int MinFeedbackRewardMonths,
    int? MaxActiveDevices,
    string? MinimumLauncherVersion,
    bool RegistrationEnabled,
    bool MaintenanceMode)
{
    /// <summary>
    /// Without an initializer value, each of these stays null.
    /// </summary>
    public bool? ShowShowcaseItems { get; init; }

    public bool? ShowPublicReviews { get; init; }

    public PublicRegistrationMode? RegistrationMode { get; init; }

    public long? ExpectedRegistrationRevision { get; init; }
}
