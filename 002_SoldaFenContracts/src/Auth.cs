/*
 * Declares immutable request and response records for login, tokens, current-user state, guest
 * sessions, launch tickets and permission changes, plus a registration-mode enum; being records,
 * they compare by value.
 */
namespace SoldaFen.Contracts;

public sealed record LoginRequest(string Username, string Password);

public sealed record AuthResponse(
    Guid? UserId,
    string Username,
    int PermissionLevel,
    DateTimeOffset? SubscriptionExpiresAtUtc,
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    bool MustChangePassword = false);

public sealed record CurrentUserResponse(
    Guid? UserId,
    string Username,
    int PermissionLevel,
    DateTimeOffset? SubscriptionExpiresAtUtc,
    bool IsGuest,
    EntitlementResponse? Entitlement = null,
    bool ConsoleVerificationRequired = false,
    bool MustChangePassword = false);

/// <summary>
/// Unless passed, AccessToken is null and CanUseSoftware is false.
/// </summary>
public sealed record GuestSessionResponse(
    Guid SessionId,
    int PermissionLevel,
    DateTimeOffset ExpiresAtUtc,
    string? AccessToken = null,
    bool CanUseSoftware = false);

public sealed record LaunchTicketRequest(string AppId);

public sealed record LaunchTicketResponse(string Ticket, DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Closed is the first member, value 0, so an unset or default field of this type reads as Closed.
/// </summary>
public enum PublicRegistrationMode
{
    Closed,
    Email,
    Password
}

public sealed record ChangePermissionRequest(int PermissionLevel);
