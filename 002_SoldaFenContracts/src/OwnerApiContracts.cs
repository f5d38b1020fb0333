/*
 * Sealed positional records that carry request and response data: created-user lists,
 * request-budget counters, dashboard totals, a user summary and a status change.
 */
namespace SoldaFen.Contracts;

public sealed record OwnerCreatedUsersResponse(OwnerCreatedUser[] Users, bool AlreadyCompleted);

public sealed record AccountSecurityStatusResponse(
    int RequestsLastHour,
    int GlobalBudget,
    int AcceptedByProvider,
    int FailedOrUnavailable,
    int Pending,
    bool BudgetWarning);

public sealed record AdminDashboardResponse(
    int Users,
    int ActiveSubscriptions,
    int Applications,
    int PublishedReleases,
    int PendingFeedback,
    int Reviews,
    int PendingPayments);

/// <summary>
/// Id is nullable, so a user response may lack an identifier, while CreatedAtUtc always has a
/// value.
/// </summary>
public sealed record AdminUserResponse(
    Guid? Id,
    string Username,
    int PermissionLevel,
    int Status,
    DateTimeOffset? SubscriptionExpiresAtUtc,
    DateTimeOffset CreatedAtUtc);

public sealed record SetUserStatusRequest(bool IsActive, string Reason);
