/*
 * Maps sign-in, guest sessions, registration, password reset, account settings, authenticator
 * devices and owner account creation onto their services. Routes under api/auth/ need no session,
 * except current and logout, which call Session(). The api/account/ and api/authenticator/ routes
 * go through UserId(), which refuses guests with 403, and api/superadmin/ routes also pass
 * CallerMiddleware's owner check. Routes that start a code or a recovery attempt pass the caller's
 * remote address from Actor() as the rate-limit identity.
 */
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Services;
using SoldaFen.Contracts;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Api.Routes;

public static class AuthRoutes
{
    public static void MapAuthRoutes(this WebApplication app)
    {
        app.MapPost("api/auth/login", (LoginRequest request, AuthService auth, CancellationToken ct) => auth.LoginAsync(request, ct));
        // Starts a guest session, then signs a guest token that expires with that session;
        // CallerMiddleware rejects the token once that expiry passes.
        app.MapPost("api/auth/guest", (GuestAccessService guests, IAccessTokenService tokens) =>
        {
            var session = guests.StartSession();
            // The with expression returns a copy of the session reply with only AccessToken filled
            // in.
            return session with { AccessToken = tokens.CreateGuest(session.SessionId, Guid.Empty, session.ExpiresAtUtc).Value };
        });
        app.MapGet("api/auth/current", (HttpContext context, EntitlementService entitlements, AccountSecurityService accounts, ConsoleVerification verification) =>
        {
            var caller = context.Session();
            // Guests get no user id and the guest flag set, and skip the entitlement and profile
            // lookups.
            if (caller.PermissionLevel == (int)PermissionLevel.Guest)
                return new CurrentUserResponse(null, caller.Username, caller.PermissionLevel, null, true);
            // The owner's id is left out of the reply, and the must-change-password lookup is
            // skipped for the owner.
            var owner = caller.PermissionLevel == (int)PermissionLevel.SuperAdmin;
            var entitlement = entitlements.Get(caller.UserId);
            // The verification flag needs both the switch and an Admin or owner caller. An Admin
            // with verification on gets true, the owner with it off gets false, and an ordinary
            // user always gets false.
            return new CurrentUserResponse(owner ? null : caller.UserId, caller.Username, caller.PermissionLevel, entitlement.ProjectedExpiresAtUtc, false, entitlement,
                verification.Enabled && caller.PermissionLevel is (int)PermissionLevel.Admin or (int)PermissionLevel.SuperAdmin,
                !owner && accounts.Profile(caller.UserId).MustChangePassword);
        });
        // Session() throws 401 for a missing or expired token, so logout answers 204 only for a
        // live session.
        app.MapPost("api/auth/logout", (HttpContext context) => { context.Session(); return Results.NoContent(); });

        app.MapPost("api/auth/register/password", (PasswordRegistrationRequest request, AccountSecurityService accounts, CancellationToken ct) => accounts.RegisterWithPasswordAsync(request, ct));
        // Registration start, resend, reset start and recovery pass the remote address; password
        // registration, registration finish, reset verify and reset finish do not.
        app.MapPost("api/auth/register/start", (RegistrationStartRequest request, HttpContext context, AccountSecurityService accounts, CancellationToken ct) => accounts.StartRegistrationAsync(request, context.Actor(), ct));
        app.MapPost("api/auth/register/finish", (RegistrationFinishRequest request, AccountSecurityService accounts, CancellationToken ct) => accounts.FinishRegistrationAsync(request, ct));
        app.MapPost("api/auth/resend", (ResendChallengeRequest request, HttpContext context, AccountSecurityService accounts, CancellationToken ct) => accounts.ResendAsync(request.ChallengeId, context.Actor(), ct));
        app.MapPost("api/auth/reset/start", (ResetStartRequest request, HttpContext context, AccountSecurityService accounts, CancellationToken ct) => accounts.StartResetAsync(request, context.Actor(), ct));
        app.MapPost("api/auth/reset/verify", (VerifyEmailCodeRequest request, AccountSecurityService accounts, CancellationToken ct) => accounts.VerifyResetAsync(request, ct));
        app.MapPost("api/auth/reset/recovery", (RecoveryResetRequest request, HttpContext context, AccountSecurityService accounts, CancellationToken ct) => accounts.VerifyRecoveryAsync(request, context.Actor(), ct));
        app.MapPost("api/auth/reset/finish", (ResetFinishRequest request, AccountSecurityService accounts, CancellationToken ct) => accounts.FinishResetAsync(request, ct));

        // Each account route acts on the id taken from the caller's token; none takes an account
        // id from the request.
        app.MapGet("api/account/profile", (HttpContext context, AccountSecurityService accounts) => accounts.Profile(context.UserId()));
        app.MapPost("api/account/password", (ChangePasswordRequest request, HttpContext context, AccountSecurityService accounts, CancellationToken ct) => accounts.ChangePasswordAsync(context.UserId(), request, ct));
        app.MapPost("api/account/email/start", (EmailChangeStartRequest request, HttpContext context, AccountSecurityService accounts, CancellationToken ct) => accounts.StartEmailChangeAsync(context.UserId(), request, context.Actor(), ct));
        app.MapPost("api/account/email/finish", (EmailChangeFinishRequest request, HttpContext context, AccountSecurityService accounts, CancellationToken ct) => accounts.FinishEmailChangeAsync(context.UserId(), request, ct));
        app.MapPost("api/account/recovery-codes", (RecoveryCodesRequest request, HttpContext context, AccountSecurityService accounts, CancellationToken ct) => accounts.RecoveryCodesAsync(context.UserId(), request, ct));

        app.MapGet("api/authenticator/devices", (HttpContext context, AuthenticatorService devices) => devices.GetDevices(context.UserId()));
        app.MapPost("api/authenticator/devices/begin", (BeginAuthenticatorDeviceRequest request, HttpContext context, AuthenticatorService devices, CancellationToken ct) =>
            devices.BeginAsync(context.UserId(), request, ct));
        // Confirmation and revocation act on the device named in the route and answer 204 with no
        // body, while begin and invite return the service's result.
        app.MapPost("api/authenticator/devices/{id:guid}/confirm", async (Guid id, ConfirmAuthenticatorDeviceRequest request, HttpContext context, AuthenticatorService devices, CancellationToken ct) =>
        {
            await devices.ConfirmAsync(context.UserId(), id, request.Code, ct);
            return Results.NoContent();
        });
        app.MapPost("api/authenticator/devices/{id:guid}/revoke", async (Guid id, RevokeAuthenticatorDeviceRequest request, HttpContext context, AuthenticatorService devices, CancellationToken ct) =>
        {
            await devices.RevokeAsync(context.UserId(), id, request, ct);
            return Results.NoContent();
        });
        // This path is outside the admin prefixes, so CallerMiddleware applies no role or
        // device-code check to it; UserId() only requires an account.
        app.MapPost("api/authenticator/invite-admin", (InviteAdminRequest request, HttpContext context, AuthenticatorService devices, CancellationToken ct) =>
            devices.InviteAdminAsync(context.UserId(), request, ct));

        app.MapGet("api/superadmin/accounts/security-status", (HttpContext context, AccountSecurityService accounts) => accounts.SecurityStatus(context.UserId()));
        // Preview and create take the same request; preview runs synchronously without a
        // cancellation token.
        app.MapPost("api/superadmin/accounts/preview", (OwnerCreateUsersRequest request, HttpContext context, AccountSecurityService accounts) => accounts.PreviewUsers(context.UserId(), request));
        app.MapPost("api/superadmin/accounts/create", (OwnerCreateUsersRequest request, HttpContext context, AccountSecurityService accounts, CancellationToken ct) => accounts.CreateUsersAsync(context.UserId(), request, ct));
    }
}
