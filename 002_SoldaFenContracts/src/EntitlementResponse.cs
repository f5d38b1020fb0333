/*
 * Immutable record reporting entitlement state as mode text, frozen flag, remaining ticks, pending
 * months and days, optional projected expiry and granted months.
 */
namespace SoldaFen.Contracts;

public sealed record EntitlementResponse(
    string Mode,
    bool IsFrozen,
    long RemainingTicks,
    int PendingMonths,
    int PendingDays,
    DateTimeOffset? ProjectedExpiresAtUtc,
    bool CanUseHubSoftware,
    int GrantedMonths,
    IReadOnlyList<EntitlementSourceResponse>? Sources = null);
