/*
 * Immutable request carrying new guest-access settings: enabled flag, mode, optional duration and
 * time window.
 */
namespace SoldaFen.Contracts;

public sealed record UpdateGuestAccessRequest(
    bool Enabled,
    int Mode,
    int? DurationMinutes,
    DateTimeOffset? StartsAtUtc,
    DateTimeOffset? ExpiresAtUtc);
