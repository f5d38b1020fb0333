/*
 * Immutable guest-access state: enabled and active-now flags, mode, optional duration and time
 * window, last update time.
 */
namespace SoldaFen.Contracts;

public sealed record GuestAccessResponse(
    bool Enabled,
    bool ActiveNow,
    int Mode,
    int? DurationMinutes,
    DateTimeOffset? StartsAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset UpdatedAtUtc);
