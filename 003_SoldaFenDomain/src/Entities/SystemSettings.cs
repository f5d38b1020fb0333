/*
 * Holds platform-wide settings as one record with a fixed Id. It also defines PlatformModeChange,
 * which records access-mode switches, and SubscriptionLedgerEntry, which records changes to a
 * user's subscription expiry. Counters on the settings let readers detect change:
 * RegistrationRevision, StarlightRevision and ModeVersion rise when their settings are rewritten.
 * NextEntitlementSequence hands out strictly increasing numbers.
 */
using SoldaFen.Domain.Enums;

namespace SoldaFen.Domain.Entities;

public sealed class SystemSettings : EntityBase
{
    private SystemSettings() { }

    public SystemSettings(DateTimeOffset now, bool registrationEnabled = true,
        bool maintenanceMode = false)
    {
        // Every instance built here shares this same fixed Id.
        Id = Guid.Parse("00000000-0000-0000-0000-000000000001");
        // Defaults for a new record are 60-minute guest sessions, one default and one minimum
        // reward month and launcher version 1.0.0. MaxActiveDevices stays null.
        GuestSessionMinutes = 60; DefaultSubscriptionMonths = 1;
        MinFeedbackRewardMonths = 1; MinimumLauncherVersion = "1.0.0";
        RegistrationEnabled = registrationEnabled; MaintenanceMode = maintenanceMode;
        UpdatedAtUtc = now;
    }

    public int GuestSessionMinutes { get; private set; }
    public int DefaultSubscriptionMonths { get; private set; }
    public int MinFeedbackRewardMonths { get; private set; }
    public int? MaxActiveDevices { get; private set; }
    public string MinimumLauncherVersion { get; private set; } = string.Empty;
    public bool RegistrationEnabled { get; private set; }
    public bool RegistrationWithoutEmail { get; private set; }
    public long RegistrationRevision { get; private set; }
    public bool MaintenanceMode { get; private set; }
    public long StarlightRevision { get; private set; }
    /// <summary>
    /// Replaces the JSON and bumps StarlightRevision on every call, even when the JSON is
    /// identical.
    /// </summary>
    internal void UpdateStarlight(string json, DateTimeOffset now)
    { StarlightJson = json; StarlightRevision++; UpdatedAtUtc = now; }
    public bool ShowShowcaseItems { get; private set; } = true;
    public bool ShowPublicReviews { get; private set; } = true;
    public string StarlightJson { get; private set; } = "{}";
    public void SetShowPublicReviews(bool value, DateTimeOffset now)
    { ShowPublicReviews = value; UpdatedAtUtc = now; }
    public void SetShowShowcaseItems(bool value, DateTimeOffset now)
    { ShowShowcaseItems = value; UpdatedAtUtc = now; }
    public long EntitlementSequence { get; private set; }
    /// <summary>
    /// A new record starts as Free, with ModeVersion 0 and no change time.
    /// </summary>
    public PlatformAccessMode AccessMode { get; private set; } = PlatformAccessMode.Free;
    public long ModeVersion { get; private set; }
    public DateTimeOffset? ModeChangedAtUtc { get; private set; }
    /// <summary>
    /// Pre-increment returns the new value: starting from 0 the first call yields 1 and the next
    /// yields 2, so zero is never handed out.
    /// </summary>
    internal long NextEntitlementSequence() => ++EntitlementSequence;
    internal void ChangeAccessMode(PlatformAccessMode mode, DateTimeOffset now)
    {
        // ModeVersion increases even when the new mode equals the current one.
        AccessMode = mode; ModeVersion++; ModeChangedAtUtc = now; UpdatedAtUtc = now;
    }

    public DateTimeOffset UpdatedAtUtc { get; private set; }

    internal void Update(int guestSessionMinutes, int defaultSubscriptionMonths,
        int minFeedbackRewardMonths, int? maxActiveDevices,
        string minimumLauncherVersion, bool registrationEnabled, bool maintenanceMode,
        DateTimeOffset now, bool? registrationWithoutEmail = null)
    {
        GuestSessionMinutes = guestSessionMinutes;
        DefaultSubscriptionMonths = defaultSubscriptionMonths;
        MinFeedbackRewardMonths = minFeedbackRewardMonths;
        MaxActiveDevices = maxActiveDevices;
        MinimumLauncherVersion = minimumLauncherVersion;
        // A null registrationWithoutEmail keeps the current flag, so callers can leave it out
        // without resetting it.
        var noEmail = registrationWithoutEmail ?? RegistrationWithoutEmail;
        // The comparison runs before the assignments below, so the revision rises only when either
        // registration flag actually changes. For example, enabled staying true while the no-email
        // flag goes from false to true bumps it once, and sending the same values again leaves it
        // alone.
        if (RegistrationEnabled != registrationEnabled || RegistrationWithoutEmail != noEmail)
            RegistrationRevision++;
        RegistrationEnabled = registrationEnabled;
        RegistrationWithoutEmail = noEmail;
        MaintenanceMode = maintenanceMode;
        UpdatedAtUtc = now;
    }
}

public sealed class PlatformModeChange : EntityBase
{
    public string Reason { get; private set; } = "";
    private PlatformModeChange() { }
    /// <summary>
    /// Internal, so only code in this assembly can record a mode change. No field can change
    /// afterwards.
    /// </summary>
    internal PlatformModeChange(PlatformAccessMode before, PlatformAccessMode after,
        long sequence, Guid actor, string reason, DateTimeOffset now)
    { Before = before; After = after; Sequence = sequence; OperatorUserId = actor;
      Reason = reason; CreatedAtUtc = now; }
    public PlatformAccessMode Before { get; private set; }
    public PlatformAccessMode After { get; private set; }
    public long Sequence { get; private set; }
    public Guid OperatorUserId { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
}

public sealed class SubscriptionLedgerEntry : EntityBase
{
    private SubscriptionLedgerEntry() { }

    /// <summary>
    /// DeltaDays is not set here and stays null; oldExpiration may be null.
    /// </summary>
    internal SubscriptionLedgerEntry(Guid userId, SubscriptionLedgerType type,
        int deltaMonths, DateTimeOffset? oldExpiration, DateTimeOffset newExpiration,
        string idempotencyKey, DateTimeOffset createdAtUtc, Guid? relatedOrderId,
        Guid? relatedFeedbackId, Guid? operatorUserId, string reason)
    {
        UserId = userId;
        Type = type;
        DeltaMonths = deltaMonths;
        OldExpiresAtUtc = oldExpiration;
        NewExpiresAtUtc = newExpiration;
        IdempotencyKey = idempotencyKey;
        CreatedAtUtc = createdAtUtc;
        RelatedOrderId = relatedOrderId;
        RelatedFeedbackId = relatedFeedbackId;
        OperatorUserId = operatorUserId;
        Reason = reason;
    }

    public Guid UserId { get; private set; }
    public SubscriptionLedgerType Type { get; private set; }
    public int? DeltaMonths { get; private set; }
    public int? DeltaDays { get; private set; }
    public DateTimeOffset? OldExpiresAtUtc { get; private set; }
    public DateTimeOffset NewExpiresAtUtc { get; private set; }
    public string IdempotencyKey { get; private set; } = string.Empty;
    public Guid? RelatedOrderId { get; private set; }
    public Guid? RelatedFeedbackId { get; private set; }
    public Guid? OperatorUserId { get; private set; }
    public string? Reason { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
    /// <summary>
    /// Zero until SetSequence assigns a value.
    /// </summary>
    public long Sequence { get; private set; }
    internal void SetSequence(long sequence) => Sequence = sequence;
}
