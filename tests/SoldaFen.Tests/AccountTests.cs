/*
 * Drives the account flows end to end through HTTP against one shared test server: owner and guest
 * sign-in, email-code and password registration, password reset, security changes, the owner's
 * batch account creation and sign-in lockout. Time-dependent rules are exercised by moving
 * server.Clock.Offset forward rather than by waiting. Because the fixture and its clock are shared
 * by every test in the class, each test makes its own names with server.Unique, and the one test
 * that changes global registration settings puts them back.
 */
using System.Net;
using SoldaFen.Contracts;

namespace SoldaFen.Tests;

/// <summary>
/// IClassFixture hands the same SoldaFenServer to every test here, so clock offsets and settings
/// changes carry over from one test to the next.
/// </summary>
public class AccountTests(SoldaFenServer server) : IClassFixture<SoldaFenServer>
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put;

    [Fact]
    public async Task Owner_and_guest_sessions_sign_in_show_the_current_user_and_sign_out()
    {
        // The owner signs in with an empty username and the owner secret, and is reported at
        // permission level 99.
        var owner = await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest("", SoldaFenServer.OwnerSecret));
        Assert.Equal(99, owner.PermissionLevel);
        var current = await server.Send<CurrentUserResponse>(Get, "api/auth/current", token: owner.AccessToken);
        Assert.Equal(99, current.PermissionLevel);
        Assert.False(current.IsGuest);
        Assert.Equal(HttpStatusCode.NoContent, (await server.Call(Post, "api/auth/logout", token: owner.AccessToken)).StatusCode);
        // A wrong owner secret is answered with 403, not 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Post, "api/auth/login", new LoginRequest("", "wrong-owner-secret"))).Status);

        var guest = await server.Send<GuestSessionResponse>(Post, "api/auth/guest");
        // A guest session counts as signed in but is flagged IsGuest, and it is refused the
        // entitlement route with 403.
        Assert.True((await server.Send<CurrentUserResponse>(Get, "api/auth/current", token: guest.AccessToken)).IsGuest);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Get, "api/entitlement", token: guest.AccessToken)).Status);
        // Two hours later the guest token is no longer accepted and gets 401, the same answer a
        // request with no token gets.
        server.Clock.Offset += TimeSpan.FromHours(2);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Fail(Get, "api/auth/current", token: guest.AccessToken)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Fail(Get, "api/auth/current")).Status);

        // Ten wrong owner passwords lock the owner path as they lock a name, until the window ends.
        for (var i = 0; i < 10; i++) await server.Fail(Post, "api/auth/login", new LoginRequest("", "wrong-owner-secret"));
        // Once the tenth failure is recorded, even the correct secret is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Post, "api/auth/login", new LoginRequest("", SoldaFenServer.OwnerSecret))).Status);
        // Moving the clock 16 minutes is enough for the same secret to work again.
        server.Clock.Offset += TimeSpan.FromMinutes(16);
        Assert.Equal(99, (await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest("", SoldaFenServer.OwnerSecret))).PermissionLevel);
    }

    [Fact]
    public async Task Registration_by_email_code_resends_and_signs_in_with_recovery_codes()
    {
        var name = server.Unique("reader");
        var email = name + "@example.com";
        var first = await server.Send<ChallengeResponse>(Post, "api/auth/register/start", new RegistrationStartRequest(name, email, "en-US"));
        // Moves the clock 61 seconds before asking for a resend; the test depends on this gap for
        // the resend to be accepted.
        server.Clock.Offset += TimeSpan.FromSeconds(61);
        {
            var second = await server.Send<ChallengeResponse>(Post, "api/auth/resend", new ResendChallengeRequest(first.ChallengeId));
            // The mail code is read after the resend and paired with the second challenge's id,
            // not the first.
            var code = server.MailCode(email);
            var result = await server.Send<RegistrationResult>(Post, "api/auth/register/finish", new RegistrationFinishRequest(second.ChallengeId, code, "Str0ng-Pass!", "Str0ng-Pass!"));
            // Finishing registration hands back ten recovery codes.
            Assert.Equal(10, result.RecoveryCodes.Length);
            var login = await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest(name, "Str0ng-Pass!"));
            Assert.Equal(name, (await server.Send<CurrentUserResponse>(Get, "api/auth/current", token: login.AccessToken)).Username);
            // A used code is refused the second time.
            var reused = await server.Fail(Post, "api/auth/register/finish", new RegistrationFinishRequest(second.ChallengeId, code, "Str0ng-Pass!", "Str0ng-Pass!"));
            Assert.Equal(HttpStatusCode.BadRequest, reused.Status);
        }
    }

    [Fact]
    public async Task An_expired_email_code_is_refused()
    {
        var name = server.Unique("late");
        var challenge = await server.Send<ChallengeResponse>(Post, "api/auth/register/start", new RegistrationStartRequest(name, name + "@example.com", "en-US"));
        // Sixteen minutes after the start, the code that was mailed is refused as expired.
        server.Clock.Offset += TimeSpan.FromMinutes(16);
        {
            var expired = await server.Fail(Post, "api/auth/register/finish", new RegistrationFinishRequest(challenge.ChallengeId, server.MailCode(name + "@example.com"), "Str0ng-Pass!", "Str0ng-Pass!"));
            // Fail returns the status together with the error title, so status and message are
            // checked as one tuple.
            Assert.Equal((HttpStatusCode.BadRequest, "The verification code or recovery credential is invalid, expired or already used."), expired);
        }
    }

    [Fact]
    public async Task Password_registration_works_only_while_settings_allow_it()
    {
        var owner = await server.OwnerToken();
        var settings = await server.Send<SystemSettingsResponse>(Get, "api/admin/settings", token: owner);
        // Copies every current setting and changes only the registration mode, setting the open
        // flag to true for any mode except Closed. Each change must carry the revision returned by
        // the previous change, which is why the calls below chain password, closed and then the
        // current one.
        UpdateSystemSettingsRequest Change(PublicRegistrationMode mode, long revision) => new(settings.GuestSessionMinutes, settings.DefaultSubscriptionMonths,
            settings.MinFeedbackRewardMonths, settings.MaxActiveDevices, settings.MinimumLauncherVersion, mode != PublicRegistrationMode.Closed, settings.MaintenanceMode)
        { RegistrationMode = mode, ExpectedRegistrationRevision = revision };
        var password = await server.Send<SystemSettingsResponse>(Put, "api/superadmin/settings", Change(PublicRegistrationMode.Password, settings.RegistrationRevision), owner);
        // Registration mode is global on the shared server, so both paths end back in Email mode:
        // the last line of the try on success, the catch on failure.
        try
        {
            var name = server.Unique("plain");
            var created = await server.Send<AuthResponse>(Post, "api/auth/register/password", new PasswordRegistrationRequest(name, "Str0ng-Pass!", "Str0ng-Pass!", true));
            Assert.Equal(name, created.Username);
            var closed = await server.Send<SystemSettingsResponse>(Put, "api/superadmin/settings", Change(PublicRegistrationMode.Closed, password.RegistrationRevision), owner);
            var refused = await server.Fail(Post, "api/auth/register/password", new PasswordRegistrationRequest(server.Unique("plain"), "Str0ng-Pass!", "Str0ng-Pass!", true));
            Assert.Equal((HttpStatusCode.Forbidden, "Registration is disabled."), refused);
            // Closed mode also blocks the email-code registration start, not only password
            // registration.
            Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Post, "api/auth/register/start", new RegistrationStartRequest(server.Unique("mail"), "x@example.com"))).Status);
            await server.Send<SystemSettingsResponse>(Put, "api/superadmin/settings", Change(PublicRegistrationMode.Email, closed.RegistrationRevision), owner);
        }
        catch
        {
            // On failure the revision is read again, because the last one the test saw may no
            // longer be current.
            await server.Send<SystemSettingsResponse>(Put, "api/superadmin/settings", Change(PublicRegistrationMode.Email, (await server.Send<SystemSettingsResponse>(Get, "api/admin/settings", token: owner)).RegistrationRevision), owner);
            throw;
        }
    }

    [Fact]
    public async Task Password_reset_by_email_code_and_by_recovery_code()
    {
        var name = server.Unique("forget");
        // Register returns both the session and the account's recovery codes, which are used later
        // in this test.
        var account = await server.Register(name);
        // Waits 61 seconds after the registration mail before asking for a reset code.
        server.Clock.Offset += TimeSpan.FromSeconds(61);
        var challenge = await server.Send<ChallengeResponse>(Post, "api/auth/reset/start", new ResetStartRequest(name, "en-US"));
        // Verifying the mailed code returns a grant id and token, and these, not the code, are
        // what finish the reset.
        var grant = await server.Send<ResetGrantResponse>(Post, "api/auth/reset/verify", new VerifyEmailCodeRequest(challenge.ChallengeId, server.MailCode(name + "@example.com")));
        await server.Send<SecurityActionResponse>(Post, "api/auth/reset/finish", new ResetFinishRequest(grant.GrantId, grant.Token, "Rec0vered-One", "Rec0vered-One"));
        await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest(name, "Rec0vered-One"));

        // A recovery code gets a reset grant without any mail, using the first of the ten codes
        // returned at registration.
        var byCode = await server.Send<ResetGrantResponse>(Post, "api/auth/reset/recovery", new RecoveryResetRequest(name, account.RecoveryCodes[0]));
        await server.Send<SecurityActionResponse>(Post, "api/auth/reset/finish", new ResetFinishRequest(byCode.GrantId, byCode.Token, "Rec0vered-Two", "Rec0vered-Two"));
        await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest(name, "Rec0vered-Two"));
        // The same recovery code is refused with 400 once it has been used.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Fail(Post, "api/auth/reset/recovery", new RecoveryResetRequest(name, account.RecoveryCodes[0]))).Status);
    }

    [Fact]
    public async Task Account_security_changes_password_email_and_recovery_codes()
    {
        var name = server.Unique("secure");
        var token = (await server.Register(name)).Auth.AccessToken;
        Assert.Equal(10, (await server.Send<AccountProfileResponse>(Get, "api/account/profile", token: token)).RemainingRecoveryCodes);
        var codes = await server.Send<RecoveryCodesResponse>(Post, "api/account/recovery-codes", new RecoveryCodesRequest("Str0ng-Pass!"), token);
        Assert.Equal(10, codes.Codes.Length);
        // The call with the extra true flag leaves the profile reporting zero remaining codes.
        await server.Send<RecoveryCodesResponse>(Post, "api/account/recovery-codes", new RecoveryCodesRequest("Str0ng-Pass!", true), token);
        Assert.Equal(0, (await server.Send<AccountProfileResponse>(Get, "api/account/profile", token: token)).RemainingRecoveryCodes);

        var newEmail = name + "@example.org";
        server.Clock.Offset += TimeSpan.FromSeconds(61);
        var change = await server.Send<EmailChangeStartResponse>(Post, "api/account/email/start", new EmailChangeStartRequest("Str0ng-Pass!", newEmail, null, "en-US"), token);
        // An email change needs codes from both addresses: the new one from the start response's
        // NewEmail challenge and the old one from its OldEmail challenge.
        await server.Send<SecurityActionResponse>(Post, "api/account/email/finish", new EmailChangeFinishRequest(change.NewEmail.ChallengeId, server.MailCode(newEmail),
            change.OldEmail.ChallengeId, server.MailCode(name + "@example.com")), token);
        // Once the email has changed, the session that made the change gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Fail(Get, "api/account/profile", token: token)).Status);

        token = (await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest(name, "Str0ng-Pass!"))).AccessToken;
        await server.Send<SecurityActionResponse>(Post, "api/account/password", new ChangePasswordRequest("Str0ng-Pass!", "An0ther-Pass", "An0ther-Pass"), token);
        // A password change also ends the current session, and the old password is refused from
        // then on.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Fail(Get, "api/account/profile", token: token)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Post, "api/auth/login", new LoginRequest(name, "Str0ng-Pass!"))).Status);
        await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest(name, "An0ther-Pass"));
    }

    [Fact]
    public async Task The_owner_creates_accounts_in_a_batch_once()
    {
        var owner = await server.OwnerToken();
        // The owner's security status reports a global budget of 500.
        Assert.Equal(500, (await server.Send<AccountSecurityStatusResponse>(Get, "api/superadmin/accounts/security-status", token: owner)).GlobalBudget);
        var name = server.Unique("batch");
        // The two rows differ only in letter case, and the preview flags the second as an existing
        // username, so names are compared without regard to case.
        var request = new OwnerCreateUsersRequest(Guid.NewGuid(), [new OwnerCreateUserRow(name), new OwnerCreateUserRow(name.ToUpperInvariant())]);
        var preview = await server.Send<OwnerCreatePreviewResponse>(Post, "api/superadmin/accounts/preview", request, owner);
        Assert.False(preview.CanCreate);
        Assert.Contains("Username already exists.", preview.Rows[1].Errors);

        // The with-expression keeps the request's Guid id, so the two create calls below share it.
        request = request with { Rows = [new OwnerCreateUserRow(name, null, name + "@example.com", false)], Confirmed = true };
        var created = await server.Send<OwnerCreatedUsersResponse>(Post, "api/superadmin/accounts/create", request, owner);
        Assert.False(created.AlreadyCompleted);
        var password = created.Users[0].InitialPassword!;
        // Replaying the same request id returns the same user marked AlreadyCompleted, and the
        // initial password is not sent a second time.
        var again = await server.Send<OwnerCreatedUsersResponse>(Post, "api/superadmin/accounts/create", request, owner);
        Assert.True(again.AlreadyCompleted);
        Assert.Equal(created.Users[0].Id, again.Users[0].Id);
        Assert.Null(again.Users[0].InitialPassword);
        // Reusing that id with different rows is a conflict, 409.
        Assert.Equal(HttpStatusCode.Conflict, (await server.Fail(Post, "api/superadmin/accounts/create",
            request with { Rows = [new OwnerCreateUserRow(server.Unique("other"))] }, owner)).Status);
        // The account created by the owner can sign in with its initial password but is told it
        // must change it.
        Assert.True((await server.Send<AuthResponse>(Post, "api/auth/login", new LoginRequest(name, password))).MustChangePassword);
    }

    [Fact]
    public async Task Wrong_passwords_lock_the_sign_in_and_users_cannot_reach_owner_routes()
    {
        var name = server.Unique("locked");
        var token = (await server.Register(name)).Auth.AccessToken;
        // An ordinary user gets 403 with the owner-permission message on superadmin routes, and
        // 403 on admin routes too.
        Assert.Equal((HttpStatusCode.Forbidden, "System owner permission required."), await server.Fail(Get, "api/superadmin/starlight", token: token));
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Get, "api/admin/dashboard", token: token)).Status);
        for (var i = 0; i < 10; i++)
            Assert.Equal((HttpStatusCode.Forbidden, "Invalid credentials."), await server.Fail(Post, "api/auth/login", new LoginRequest(name, "Wr0ng-Pass!")));
        // After ten failures the correct password is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Fail(Post, "api/auth/login", new LoginRequest(name, "Str0ng-Pass!"))).Status);
    }
}
