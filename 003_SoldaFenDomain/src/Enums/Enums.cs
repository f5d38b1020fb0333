/*
 * Defines the domain's enumerations, each member with an explicit number. Because the numbers are
 * explicit, reordering members does not change any member's value.
 */
namespace SoldaFen.Domain.Enums;

public enum ContentType
{
    Software = 0,
    Showcase = 1,
}

public enum FeedbackStatus
{
    Submitted = 1,
    UnderReview = 2,
    Accepted = 3,
    PartiallyAccepted = 4,
    Rejected = 5,
    Closed = 6,
    ResolvedPendingReward = 7,
    PartiallyRewarded = 8,
    Rewarded = 9,
}

public enum LicenseMode
{
    HubSubscription = 1,
    StandaloneLicense = 2,
    Perpetual = 3,
    Free = 4,
    Development = 5,
}

public enum PaymentBusinessType
{
    /// <summary>
    /// Zero is the default, so a PaymentOrder reports Subscription until SetDonation runs.
    /// </summary>
    Subscription = 0,
    Donation = 1,
}

public enum PaymentOrderStatus
{
    Pending = 1,
    Confirmed = 2,
    Failed = 3,
    Cancelled = 4,
    Refunded = 5,
}

public enum PaymentProviderType
{
    Alipay = 1,
    PayPal = 2,
    BankTransfer = 3,
    AdminGrant = 4,
}

public enum PermissionLevel
{
    Guest = 1,
    User = 2,
    Admin = 3,
    /// <summary>
    /// SuperAdmin is 99 rather than 4, which keeps it the largest value in this enum.
    /// </summary>
    SuperAdmin = 99,
}

public enum PlatformAccessMode
{
    /// <summary>
    /// Subscription is the zero value, but SystemSettings explicitly starts AccessMode at Free.
    /// </summary>
    Subscription = 0,
    Free = 1,
}

public enum ReleaseChannel
{
    SoldaFen = 1,
    Standalone = 2,
    Enterprise = 3,
    Internal = 4,
}

public enum ReleaseStatus
{
    Draft = 1,
    Published = 2,
    Deprecated = 3,
    RolledBack = 4,
    Disabled = 5,
}

public enum SoftwareStatus
{
    Draft = 1,
    Published = 2,
    Disabled = 3,
}

public enum SubscriptionLedgerType
{
    AlipayPayment = 1,
    PayPalPayment = 2,
    BankTransfer = 3,
    FeedbackReward = 4,
    AdminGrant = 5,
    Compensation = 6,
    Correction = 7,
    RefundAdjustment = 8,
    RegistrationTrial = 9,
}

public enum UserStatus
{
    Active = 1,
    Disabled = 2,
    DeletionRequested = 3,
}
