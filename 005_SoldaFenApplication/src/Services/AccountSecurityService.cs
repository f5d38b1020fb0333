/*
 * Runs the self-service account security flows: password-only and email-verified registration,
 * password reset by emailed code or recovery code, password change, recovery-code rotation, email
 * binding and change, security notices, and owner batch account creation. Every emailed code,
 * reset grant, recovery attempt and notice is stored as an AccountChallenge row holding only
 * digests of secrets, target and actor. Those rows drive the hourly and per-minute rate limits,
 * the attempt counters and the one-time consumption rules. Most flows take two calls: a start call
 * issues a challenge through SendChallengeAsync, and a finish call redeems it through ConsumeCode
 * inside a transaction. Reset adds a middle step: VerifyResetAsync or VerifyRecoveryAsync returns
 * a short-lived grant, and FinishResetAsync redeems that grant. Failures on proof paths return one
 * generic error, and unknown accounts go through the same steps as known ones.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Application.Services;

public sealed partial class AccountSecurityService(ISoldaFenDataSession data, IPasswordHasher passwords, IAccessTokenService tokens,
    IClock clock, IAccountSecrets secrets, IEmailSender email, IAccountSecurityMonitor monitor, AccountSecurityLimits limits)
{
    /// <summary>
    /// Unix seconds; every Created and Expires value in this class is compared in these units.
    /// </summary>
    long Now => clock.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// One message covers wrong, expired and used proofs alike, so callers cannot tell which check
    /// failed.
    /// </summary>
    static ValidationException InvalidProof() => new("The verification code or recovery credential is invalid, expired or already used.");
    /// <summary>
    /// Null becomes an empty string, so " alice " and "Alice" both normalize to "ALICE".
    /// </summary>
    static string NormalizeName(string value) => (value ?? "").Trim().ToUpperInvariant();
    /// <summary>
    /// Returns null for unknown, inactive and SuperAdmin accounts alike; SingleOrDefault throws if
    /// more than one row matches.
    /// </summary>
    User? FindUser(string name) => data.Users.SingleOrDefault(x => x.NormalizedUsername == NormalizeName(name) && x.PermissionLevel != PermissionLevel.SuperAdmin && x.Status == UserStatus.Active);
    /// <summary>
    /// Missing, inactive and SuperAdmin accounts all produce the same Forbidden error.
    /// </summary>
    User RequireUser(Guid id) => data.Users.SingleOrDefault(x => x.Id == id && x.Status == UserStatus.Active && x.PermissionLevel != PermissionLevel.SuperAdmin) ?? throw new ForbiddenException("This action is not available for this account.");
    void Authenticate(User user, string password)
    {
        // Null and over-1024-character passwords are rejected before the hasher runs.
        if (password is null || password.Length > 1024 || !passwords.Verify(password, user.PasswordHash)) throw new ForbiddenException("Invalid credentials.");
    }
    /// <summary>
    /// The user is recorded as the subject of their own audit entry; the three nulls leave the
    /// remaining audit fields empty.
    /// </summary>
    void Audit(User user, string action) => data.Add(new AdminAuditLog(user.Id, action, "User", user.Id.ToString(), null, null, null, clock.UtcNow));

    /// <summary>
    /// Returns the settings' registration revision, which start calls stamp into challenges as
    /// UserVersion; finish and resend compare it, so changing the settings invalidates codes
    /// already sent.
    /// </summary>
    long RequireRegistration(PublicRegistrationMode requiredMode)
    {
        var settings = data.Settings.SingleOrDefault();
        if (settings?.RegistrationEnabled == false) throw new ForbiddenException("Registration is disabled.");
        var actual = settings?.RegistrationWithoutEmail == true ? PublicRegistrationMode.Password : PublicRegistrationMode.Email;
        // Password-only sign-up also requires Free access mode. With no settings row, registration
        // stays open in Email mode with revision 0.
        if (actual != requiredMode || (actual == PublicRegistrationMode.Password && settings?.AccessMode != PlatformAccessMode.Free))
            throw new ForbiddenException("The registration method has changed. Reopen the registration screen.");
        return settings?.RegistrationRevision ?? 0;
    }

    public async Task<AuthResponse> RegisterWithPasswordAsync(PasswordRegistrationRequest request, CancellationToken ct = default)
    {
        // Password-only accounts start without an email, so the caller must explicitly accept that
        // there is no recovery yet.
        if (!request.AcknowledgedNoRecovery) throw new ValidationException("Confirm that you understand there is no password recovery before email verification.");
        AccountRules.Username(request.Username); AccountRules.Password(request.Password, request.ConfirmPassword);
        var username = request.Username.ToUpperInvariant();
        // The settings check and the duplicate check run in the same transaction as the insert, so
        // they see the state the new row is written against.
        return await data.ExecuteInTransactionAsync(async tx =>
        {
            // Checked inside the transaction so a mode switch between request and commit is still
            // caught.
            RequireRegistration(PublicRegistrationMode.Password);
            if (data.Users.Any(user => user.NormalizedUsername == username)) throw new ConflictException("Username already exists.");
            var user = User.CreatePasswordOnly(request.Username, passwords.Hash(request.Password), clock.UtcNow);
            data.Add(user);
            Audit(user, "PasswordOnlyAccountRegistered");
            _ = await data.SaveChangesAsync(tx);
            var access = tokens.Create(user);
            // No entitlement expiry is returned because this path never calls GrantTrial, unlike
            // FinishRegistrationAsync.
            return new AuthResponse(user.Id, user.Username, (int)user.PermissionLevel, null, access.Value, access.ExpiresAtUtc, false);
        }, ct);
    }

    /// <summary>
    /// The address must already be normalized. With except null, x.Id != except holds for every
    /// row, so every user is checked.
    /// </summary>
    bool EmailFree(string address, Guid? except = null) => !data.Users.Any(x => x.NormalizedEmail == address && x.Id != except);
    /// <summary>
    /// Only these two delivery states let a correct code succeed in ConsumeCode.
    /// </summary>
    static bool MailAccepted(AccountChallenge c) => c.Delivery is "provider_accepted" or "captured_test_only";
    /// <summary>
    /// The resend time is Created + 60, matching the one-per-minute per-target limit in
    /// SendChallengeAsync. The message is the same whether or not the account is eligible.
    /// </summary>
    static ChallengeResponse Response(AccountChallenge c) => new(c.Id, DateTimeOffset.FromUnixTimeSeconds(c.Expires), DateTimeOffset.FromUnixTimeSeconds(c.Created + 60), "If the account is eligible, a verification email will be sent. Check your inbox and spam folder.");
    public async Task<ChallengeResponse> StartRegistrationAsync(RegistrationStartRequest request, string actor, CancellationToken ct = default)
    {
        var revision = RequireRegistration(PublicRegistrationMode.Email);
        AccountRules.Username(request.Username); var mail = AccountRules.Email(request.Email);
        // The non-short-circuit & evaluates both lookups every time. An ineligible request still
        // creates and sends a challenge, and its code can never succeed.
        var eligible = !data.Users.Any(x => x.NormalizedUsername == request.Username.ToUpperInvariant()) &
            EmailFree(mail);
        // The username as typed is stored as Context, and the registration revision is stored as
        // UserVersion.
        return Response(await SendChallengeAsync("register", request.Username, mail, null, revision, eligible, actor, request.Language, ct));
    }

    public async Task<ChallengeResponse> ResendAsync(Guid id, string actor, CancellationToken ct = default)
    {
        var previous = data.AccountChallenges.SingleOrDefault(x => x.Id == id) ?? throw InvalidProof();
        // Only registration and password-reset challenges can be resent; the other purposes are
        // reissued only by their own start calls.
        if (previous.Purpose is not "register" and not "reset_password") throw InvalidProof();
        // A registration resend after a settings change fails, because the stored revision no
        // longer equals the current one.
        if (previous.Purpose == "register" && RequireRegistration(PublicRegistrationMode.Email) != previous.UserVersion) throw InvalidProof();
        // Eligibility is recomputed with &=, so a resend can keep or lose eligibility but never
        // gain it.
        var eligible = previous.Eligible; if (previous.UserId is { } uid)
        {
            var user = data.Users.SingleOrDefault(x => x.Id == uid);
            // A user-bound challenge stays eligible only while the account is active and verified,
            // still has the same SecurityVersion and still has the same email.
            eligible &= user is not null && user.Status == UserStatus.Active && user.EmailVerified && user.SecurityVersion == previous.UserVersion && user.NormalizedEmail == previous.Email;
        }
        else eligible &= previous.Purpose == "register" && EmailFree(previous.Email) && !data.Users.Any(x => x.NormalizedUsername == previous.Context.ToUpperInvariant());
        // A fresh challenge with a new code is issued. The previous one is consumed only if the
        // provider accepts the new mail.
        return Response(await SendChallengeAsync(previous.Purpose, previous.Context, previous.Email, previous.UserId, previous.UserVersion, eligible, actor, previous.Language, ct));
    }

    async Task<AccountChallenge> SendChallengeAsync(string purpose, string context, string address, Guid? userId, long version, bool eligible, string actor, string? language, CancellationToken ct)
    {
        // The plain code exists only in memory and in the outgoing email; the row keeps its
        // digest.
        var code = secrets.NumericCode();
        var challenge = new AccountChallenge { Purpose = purpose, Context = context, Email = address, UserId = userId, UserVersion = version,
            Eligible = eligible, TargetHash = secrets.Digest("email-target", address), ActorHash = secrets.Digest("email-actor", actor), Created = Now, Expires = Now + 900,
            Language = UiLanguage.Normalize(language) };
        // The digest includes the challenge Id, so a code only matches the challenge it was issued
        // for.
        challenge.SecretHash = secrets.Digest("email-code", challenge.Id + ":" + code);
        await data.ExecuteInTransactionAsync(async tx =>
        {
            // The windows are one hour for counts and one minute for the per-target spacing check.
            var cutoff = Now - 3600;
            var minute = Now - 60;
            var global = data.AccountChallenges.Where(x => x.Created > cutoff && (x.Purpose == "register" || x.Purpose == "reset_password" ||
                x.Purpose == "bind_email" || x.Purpose == "change_email_old" || x.Purpose == "change_email_new" || x.Purpose == "security_notice"));
            // The global hourly budget spans all six email purposes; exhausting it is reported to
            // the monitor.
            if (global.Count() >= limits.GlobalEmailsPerHour) { monitor.Event("global_email_budget_exhausted"); throw new ValidationException("Verification email is temporarily unavailable. Try again later."); }
            // Per-target limits are at most 5 per hour and one per minute. The per-actor limit is
            // configurable, and a user-bound send allows at most 10 per hour for that user.
            if (global.Count(x => x.TargetHash == challenge.TargetHash) >= 5 || global.Any(x => x.TargetHash == challenge.TargetHash && x.Created > minute) ||
                global.Count(x => x.ActorHash == challenge.ActorHash) >= limits.ActorEmailsPerHour || userId is not null && global.Count(x => x.UserId == userId) >= 10)
                throw new ValidationException("Too many verification requests. Please wait before trying again.");
            // The challenge is committed before sending, so it counts toward the limits even if
            // delivery then fails.
            data.Add(challenge); await data.SaveChangesAsync(tx); return true;
        }, ct);
        // The email is sent outside any transaction, and the eligible flag is forwarded to the
        // sender with the code.
        var result = await email.SendAsync(new AccountEmail(address, purpose, code, challenge.Language, challenge.Id, eligible), ct);
        // A queued result returns without writing Delivery or retiring older challenges.
        if (result.State == "queued") return challenge;
        await data.ExecuteInTransactionAsync(async tx =>
        {
            // Revision is bumped on every change made to a row in this class.
            challenge.Delivery = result.State; challenge.Revision++;
            if (result.Accepted)
            {
                // On acceptance, older unconsumed challenges with the same target and purpose are
                // retired, so only the newest code works.
                foreach (var other in data.AccountChallenges.Where(x => x.Id != challenge.Id && x.TargetHash == challenge.TargetHash && x.Purpose == purpose && !x.Consumed)) { other.Consumed = true; other.Revision++; }
            }
            await data.SaveChangesAsync(tx);
            return true;
        }, ct);
        return challenge;
    }

    bool ConsumeCode(AccountChallenge? challenge, string purpose, string code, Guid? userId = null)
    {
        // Still computes one digest comparison, so an unknown challenge Id does similar work to a
        // real one before failing.
        if (challenge is null) { _ = secrets.Matches("0".PadRight(64, '0'), "email-code", ":" + code); return false; }
        // Wrong-purpose and wrong-account attempts leave the original challenge intact.
        if (challenge.Purpose != purpose || challenge.UserId != userId || challenge.Consumed || challenge.Expires <= Now || challenge.Attempts >= 5) return false;
        // Each attempt is counted before the code is compared, so five wrong codes lock the
        // challenge. Callers must save changes even when this returns false.
        challenge.Attempts++; challenge.Revision++;
        // A correct code still fails on an ineligible challenge or one whose mail was not
        // accepted, and that attempt stays counted.
        if (code is not { Length: 6 } || !code.All(c => c is >= '0' and <= '9') || !secrets.Matches(challenge.SecretHash, "email-code", challenge.Id + ":" + code) ||
            !challenge.Eligible || !MailAccepted(challenge)) return false;
        // A user-bound code fails if the account's SecurityVersion has changed since the code was
        // issued, or if the account is no longer active.
        if (userId is { } id && !data.Users.Any(x => x.Id == id && x.SecurityVersion == challenge.UserVersion && x.Status == UserStatus.Active)) return false;
        challenge.Consumed = true; return true;
    }

    /// <summary>
    /// Creates an email-verified account from a redeemed registration challenge and returns
    /// one-time recovery codes with the sign-in tokens.
    /// </summary>
    public async Task<RegistrationResult> FinishRegistrationAsync(RegistrationFinishRequest request, CancellationToken ct = default)
    {
        // Password rules are checked before any challenge attempt is spent.
        AccountRules.Password(request.Password, request.ConfirmPassword);
        return await data.ExecuteInTransactionAsync(async tx =>
        {
            var revision = RequireRegistration(PublicRegistrationMode.Email);
            var challenge = data.AccountChallenges.SingleOrDefault(x => x.Id == request.ChallengeId);
            // && binds tighter than ||, so a revision mismatch fails without calling ConsumeCode
            // and without counting an attempt. Saving before returning null keeps any counted
            // attempt.
            if (challenge is not null && challenge.UserVersion != revision || !ConsumeCode(challenge, "register", request.Code))
            { _ = await data.SaveChangesAsync(tx); return null; }
            // Context came from the start request, so the username is validated again before use.
            AccountRules.Username(challenge!.Context);
            // A username or email taken since the challenge was issued fails with the same generic
            // error, and the already-consumed code is saved as used.
            if (data.Users.Any(x => x.NormalizedUsername == challenge.Context.ToUpperInvariant()) || !EmailFree(challenge.Email)) { _ = await data.SaveChangesAsync(tx); return null; }
            var user = User.Create(challenge.Context, passwords.Hash(request.Password), clock.UtcNow); user.SetEmail(challenge.Email, true, clock.UtcNow);
            data.Add(user);
            GrantTrial(user);
            // Generated after the user is added so the codes reference its Id; the plain codes
            // appear only in this response.
            var codes = GenerateRecoveryCodes(user);
            Audit(user, "AccountRegistered");
            _ = await data.SaveChangesAsync(tx);
            var access = tokens.Create(user);
            return new RegistrationResult(new AuthResponse(user.Id, user.Username, (int)user.PermissionLevel, new EntitlementService(data, clock).Balance(user.Id).ProjectedExpiresAtUtc, access.Value, access.ExpiresAtUtc, false), codes);
        }, ct) ?? throw InvalidProof();
    }

    /// <summary>
    /// Records a one-calendar-month trial as an entitlement ledger entry. A missing settings row is
    /// created here because it also issues the entry's sequence number.
    /// </summary>
    void GrantTrial(User user)
    {
        var settings = data.Settings.SingleOrDefault();
        if (settings is null) data.Add(settings = new SystemSettings(clock.UtcNow, true, false));
        // AddMonths moves by calendar month, so a Jan 31 registration expires on the last day of
        // February.
        var expires = clock.UtcNow.ToUniversalTime().AddMonths(1);
        user.SetSubscriptionExpiration(expires, clock.UtcNow);
        // The key embeds the user Id, giving each account at most one trial key.
        var entry = new SubscriptionLedgerEntry(user.Id, SubscriptionLedgerType.RegistrationTrial, 1, null, expires, $"registration-trial:{user.Id:N}", clock.UtcNow,
            null, null, null, "New account: one calendar month trial");
        entry.SetSequence(settings.NextEntitlementSequence());
        data.Add(entry);
    }

    public async Task<ChallengeResponse> StartResetAsync(ResetStartRequest request, string actor, CancellationToken ct = default)
    {
        // Length is checked on the raw input, before trimming.
        if (request.Username is not { Length: >= 1 and <= 64 }) throw new ValidationException("Enter your username.");
        var user = FindUser(request.Username);
        // Only verified accounts with an email that do not have to change their password can reset
        // by email.
        var eligible = user is not null && user.EmailVerified && !user.MustChangePassword && user.NormalizedEmail is not null;
        // An ineligible request still sends to a placeholder target, so rate limits and the
        // response match those of a real account.
        var address = eligible ? user!.NormalizedEmail! : "unknown:" + NormalizeName(request.Username);
        // Ineligible challenges carry no UserId and version 0, so VerifyResetAsync sends them down
        // its dummy path.
        return Response(await SendChallengeAsync("reset_password", NormalizeName(request.Username), address, eligible ? user!.Id : null, eligible ? user!.SecurityVersion : 0, eligible, actor, request.Language, ct));
    }

    /// <summary>
    /// Adds a five-minute, single-use grant but does not save it; the caller's SaveChangesAsync
    /// persists it. The token is returned in clear once.
    /// </summary>
    ResetGrantResponse NewGrant(User user, string language = "zh-CN")
    {
        var token = secrets.RandomToken();
        var grant = new AccountChallenge { Purpose = "reset_grant", UserId = user.Id, UserVersion = user.SecurityVersion,
            Created = Now, Expires = Now + 300, Eligible = true, Language = UiLanguage.Normalize(language) };
        grant.SecretHash = secrets.Digest("reset-grant", grant.Id + ":" + token); data.Add(grant); return new ResetGrantResponse(grant.Id, token, DateTimeOffset.FromUnixTimeSeconds(grant.Expires));
    }

    public async Task<ResetGrantResponse> VerifyResetAsync(VerifyEmailCodeRequest request, CancellationToken ct = default) => await data.ExecuteInTransactionAsync(async tx =>
    {
        var challenge = data.AccountChallenges.SingleOrDefault(x => x.Id == request.ChallengeId);
        ResetGrantResponse? grant = null;
        // A user-bound challenge yields a grant only after its code is redeemed; RequireUser
        // additionally throws for SuperAdmin or inactive accounts.
        if (challenge?.UserId is { } uid && ConsumeCode(challenge, "reset_password", request.Code, uid)) grant = NewGrant(RequireUser(uid), challenge.Language);
        // The ordinary dummy path applies to unknown and ineligible accounts alike,
        // so no challenge or code lifecycle can disclose account existence.
        else if (challenge?.UserId is null) _ = ConsumeCode(challenge, "reset_password", request.Code);
        // Saved on every path so the attempt counts persist before a missing grant becomes
        // InvalidProof.
        _ = await data.SaveChangesAsync(tx); return grant;
    }, ct) ?? throw InvalidProof();

    /// <summary>
    /// Checks a recovery code and rate-limits recovery attempts. Every call, including rate-limited
    /// and unknown-user calls, records an attempt row.
    /// </summary>
    bool ConsumeRecovery(User? user, string value, string actor)
    {
        // Unverified password-only accounts have no recovery codes to accept, so they are treated
        // as unknown.
        if (user is { PasswordOnlyRegistration: true, EmailVerified: false }) user = null;
        // Unknown users are rate-limited by the actor's digest instead of a username.
        var target = secrets.Digest("recovery-target", user?.NormalizedUsername ?? actor);
        var actorHash = secrets.Digest("recovery-actor", actor);
        var cutoff = Now - 900;
        // Counts attempts from the last 900 seconds that match either the target or the actor.
        // With 5 prior attempts, the sixth is recorded and then refused.
        var limited = data.AccountChallenges.Count(x => x.Purpose == "recovery_attempt" && x.Created > cutoff && (x.TargetHash == target || x.ActorHash == actorHash)) >= 5;
        data.Add(new AccountChallenge { Purpose = "recovery_attempt", TargetHash = target, ActorHash = actorHash, Created = Now, Expires = Now + 900, Consumed = true });
        if (limited) return false;
        var normalized = NormalizeRecovery(value);
        // Used only for the dummy comparison when no code matches.
        var digest = secrets.Digest("recovery-code", (user?.Id.ToString() ?? "unknown") + ":" + normalized);
        // Every unconsumed code is compared, because the stored digests cannot be looked up by
        // value.
        var code = (user is null ? [] : data.AccountRecoveryCodes.Where(x => x.UserId == user.Id && !x.Consumed).ToList())
            .FirstOrDefault(x => secrets.Matches(x.Digest, "recovery-code", user!.Id + ":" + normalized));
        if (code is null) { _ = secrets.Matches(digest, "recovery-code", "dummy"); return false; }
        code.Consumed = true; code.Revision++;
        return true;
    }

    /// <summary>
    /// "abcd-efgh" becomes "ABCDEFGH"; null or over-128-character input becomes an empty string.
    /// </summary>
    static string NormalizeRecovery(string? code) => code is not null && code.Length <= 128 ? code.Replace("-", "").ToUpperInvariant() : "";

    public async Task<ResetGrantResponse> VerifyRecoveryAsync(RecoveryResetRequest request, string actor, CancellationToken ct = default)
    {
        // Overlong usernames fail before the database is touched.
        if (request.Username?.Length > 64) throw InvalidProof();
        return await data.ExecuteInTransactionAsync(async tx =>
        {
            var user = FindUser(request.Username);
            // ConsumeRecovery runs even when the user is unknown, so the attempt is still recorded
            // and rate-limited.
            ResetGrantResponse? grant = null; if (ConsumeRecovery(user, request.RecoveryCode, actor) && user is not null) { grant = NewGrant(user, request.Language); Audit(user, "RecoveryCodeConsumed"); }
            _ = await data.SaveChangesAsync(tx); return grant;
        }, ct) ?? throw InvalidProof();
    }

    /// <summary>
    /// Retires every open challenge bound to the user, including emailed codes and reset grants.
    /// </summary>
    void InvalidatePending(User user)
    { foreach (var pending in data.AccountChallenges.Where(x => x.UserId == user.Id && !x.Consumed)) { pending.Consumed = true; pending.Revision++; } }

    public async Task<SecurityActionResponse> FinishResetAsync(ResetFinishRequest request, CancellationToken ct = default)
    {
        // Password rules are checked before the grant is touched; the notice falls back to "zh-CN"
        // if no grant language is read.
        AccountRules.Password(request.Password, request.ConfirmPassword); var notificationLanguage = "zh-CN";
        var user = await data.ExecuteInTransactionAsync(async tx =>
        {
            var grant = data.AccountChallenges.SingleOrDefault(x => x.Id == request.GrantId && x.Purpose == "reset_grant");
            User? target = null;
            // A grant allows five token tries within its five-minute lifetime. Each try is counted
            // before the token is compared.
            if (grant is not null && !grant.Consumed && grant.Expires > Now && grant.Attempts < 5)
            {
                grant.Attempts++;
                grant.Revision++;
                if (request.Token is { Length: 32 } && secrets.Matches(grant.SecretHash, "reset-grant", grant.Id + ":" + request.Token))
                    target = data.Users.SingleOrDefault(x => x.Id == grant.UserId && x.SecurityVersion == grant.UserVersion && x.Status == UserStatus.Active && x.PermissionLevel != PermissionLevel.SuperAdmin);
            }
            // Unverified password-only accounts cannot complete a reset even with a valid grant.
            if (target is { PasswordOnlyRegistration: true, EmailVerified: false }) target = null;
            if (target is not null)
            {
                notificationLanguage = grant!.Language;
                target.SetPassword(passwords.Hash(request.Password), false, clock.UtcNow);
                // Retiring pending challenges consumes this grant too, so it cannot be reused.
                InvalidatePending(target);
                Audit(target, "PasswordRecovered");
            }
            // Saved even when no target was found, so the counted token attempt persists.
            _ = await data.SaveChangesAsync(tx);
            return target;
        }, ct);
        if (user is null) throw InvalidProof();
        // The notice is sent after the transaction, at the account's current email.
        await NotifyAsync(user, ct, notificationLanguage);
        return new SecurityActionResponse("Completed. Please sign in again.");
    }

    public AccountProfileResponse Profile(Guid id)
    {
        var user = RequireUser(id);
        // The count covers only unconsumed recovery codes.
        return new AccountProfileResponse(user.Username, MaskEmail(user.NormalizedEmail), user.EmailVerified, user.MustChangePassword, data.AccountRecoveryCodes.Count(x => x.UserId == id && !x.Consumed)) { RequiresEmailForRecovery = user.PasswordOnlyRegistration && !user.EmailVerified };
    }

    public static string? MaskEmail(string? address)
    {
        // Null or an address without '@' yields null.
        if (address is null || !address.Contains('@')) return null;
        var i = address.IndexOf('@');
        return (i > 0 ? address[..1] : "") + "***@" + address[(i + 1)..];
    }

    public async Task<SecurityActionResponse> ChangePasswordAsync(Guid id, ChangePasswordRequest request, CancellationToken ct = default)
    {
        AccountRules.Password(request.Password, request.ConfirmPassword);
        // The compare uses the plain new and current passwords, before the current one is
        // verified.
        if (request.Password == request.CurrentPassword) throw new ValidationException("Choose a password different from the current password.");
        var user = await data.ExecuteInTransactionAsync(async tx =>
        {
            // The current password is verified inside the transaction that writes the new hash.
            var u = RequireUser(id); Authenticate(u, request.CurrentPassword);
            u.SetPassword(passwords.Hash(request.Password), false, clock.UtcNow); InvalidatePending(u); Audit(u, "PasswordChanged"); _ = await data.SaveChangesAsync(tx); return u;
        }, ct);
        await NotifyAsync(user, ct, request.Language);
        return new SecurityActionResponse("Completed. Please sign in again.");
    }

    string[] GenerateRecoveryCodes(User user)
    {
        // Any unconsumed older codes are revoked, so each user has only the latest set of ten.
        foreach (var old in data.AccountRecoveryCodes.Where(x => x.UserId == user.Id && !x.Consumed)) { old.Consumed = true; old.Revision++; }
        return Enumerable.Range(0, 10).Select(_ =>
        {
            var value = secrets.RandomToken();
            data.Add(new AccountRecoveryCode { UserId = user.Id, Digest = secrets.Digest("recovery-code", user.Id + ":" + value) });
            // The 32 leading characters are shown as eight dash-separated groups of four;
            // Substring needs RandomToken to return at least 32 characters, and NormalizeRecovery
            // strips the dashes.
            return string.Join("-", Enumerable.Range(0, 8).Select(i => value.Substring(i * 4, 4)));
        }).ToArray();
    }

    public async Task<RecoveryCodesResponse> RecoveryCodesAsync(Guid id, RecoveryCodesRequest request, CancellationToken ct = default)
    {
        var result = await data.ExecuteInTransactionAsync(async tx =>
        {
            var user = RequireUser(id); Authenticate(user, request.CurrentPassword);
            // These two checks come after password authentication, so their errors only reach
            // callers who know the password.
            if (user.MustChangePassword) throw new ForbiddenException("Change your initial password before continuing.");
            if (user.PasswordOnlyRegistration && !user.EmailVerified) throw new ForbiddenException("Verify your email before generating recovery codes.");
            string[] codes;
            if (!request.RevokeOnly) codes = GenerateRecoveryCodes(user);
            else { foreach (var old in data.AccountRecoveryCodes.Where(x => x.UserId == id && !x.Consumed)) { old.Consumed = true; old.Revision++; } codes = []; }
            // Rotating or revoking codes also retires the user's pending challenges.
            InvalidatePending(user); Audit(user, request.RevokeOnly ? "RecoveryCodesRevoked" : "RecoveryCodesRegenerated"); _ = await data.SaveChangesAsync(tx); return new RecoveryCodesResponse(codes);
        }, ct);
        // The user is reloaded after the commit to send the notice.
        await NotifyAsync(RequireUser(id), ct, request.Language);
        return result;
    }

    public async Task<EmailChangeStartResponse> StartEmailChangeAsync(Guid id, EmailChangeStartRequest request, string actor, CancellationToken ct = default)
    {
        var user = RequireUser(id); Authenticate(user, request.CurrentPassword);
        if (user.MustChangePassword) throw new ForbiddenException("Change your initial password before continuing.");
        var address = AccountRules.Email(request.Email);
        // The address is rejected if it is the account's own verified email or belongs to another
        // account.
        if (((user.EmailVerified && address == user.NormalizedEmail) || !EmailFree(address, id)))
            throw new ValidationException("This email address cannot be used.");
        // A verified account can replace proof from its old mailbox with a recovery code. That
        // code is consumed in its own committed transaction before any email is sent.
        var recovered = false; if (user.EmailVerified && !string.IsNullOrEmpty(request.RecoveryCode))
        {
            recovered = await data.ExecuteInTransactionAsync(async tx => { var ok = ConsumeRecovery(user, request.RecoveryCode!, actor); if (ok) Audit(user, "EmailChangeRecoveryProof"); _ = await data.SaveChangesAsync(tx); return ok; }, ct);
            if (!recovered) throw InvalidProof();
        }
        // The random context links the old-address and new-address challenges. A ":recovery"
        // suffix tells FinishEmailChangeAsync not to require the old code.
        var context = secrets.RandomToken(); var newPurpose = user.EmailVerified ? "change_email_new" : "bind_email";
        // A code goes to the current address only when it is verified and no recovery code was
        // used.
        AccountChallenge? old = null; if (user.EmailVerified && !recovered) old = await SendChallengeAsync("change_email_old", context, user.NormalizedEmail!, id, user.SecurityVersion, true, actor, request.Language, ct);
        var current = await SendChallengeAsync(newPurpose, context + (recovered ? ":recovery" : ""), address, id, user.SecurityVersion, true, actor, request.Language, ct);
        // Fails if either mail was neither accepted nor queued, even when the other one was
        // delivered; both challenges stay stored.
        if ((!MailAccepted(current) && current.Delivery != "queued") || (old is not null && !MailAccepted(old) && old.Delivery != "queued")) throw new ValidationException("Verification email is temporarily unavailable. Try again later.");
        return new EmailChangeStartResponse(Response(current), old is null ? null : Response(old));
    }

    public async Task<SecurityActionResponse> FinishEmailChangeAsync(Guid id, EmailChangeFinishRequest request, CancellationToken ct = default)
    {
        // Captured before the change so the old verified address can be told afterwards.
        var previousAddress = RequireUser(id).EmailVerified ? RequireUser(id).NormalizedEmail : null;
        var notificationLanguage = "zh-CN";
        var user = await data.ExecuteInTransactionAsync(async tx =>
        {
            var u = RequireUser(id);
            var current = data.AccountChallenges.SingleOrDefault(x => x.Id == request.NewChallengeId);
            // The new-address challenge must belong to this user at the current SecurityVersion,
            // and its purpose must fit the user's verification state.
            if (current is null || current.UserId != id || current.UserVersion != u.SecurityVersion ||
                current.Purpose != (u.EmailVerified ? "change_email_new" : "bind_email")) return null;
            var needsOld = u.EmailVerified && !current.Context.EndsWith(":recovery", StringComparison.Ordinal);
            var old = needsOld ? data.AccountChallenges.SingleOrDefault(x => x.Id == request.OldChallengeId) : null;
            // The old challenge must share the new one's context and target the address currently
            // on file.
            if (needsOld && (old is null || old.Context != current.Context || old.Email != u.NormalizedEmail)) return null;
            // Both codes are tried every time, so a wrong code on either side uses up an attempt.
            var currentOk = ConsumeCode(current, current.Purpose, request.NewCode, id);
            var oldOk = !needsOld || ConsumeCode(old, "change_email_old", request.OldCode ?? "", id);
            if (!currentOk || !oldOk)
            {
                // If one side failed, the code that succeeded is reopened so it can be used again
                // with a corrected partner code; the attempt counts stay.
                if (currentOk) current.Consumed = false;
                if (needsOld & oldOk) old!.Consumed = false;
                _ = await data.SaveChangesAsync(tx); return null;
            }
            // Rechecked at commit time because the address may have been taken since the change
            // started.
            if (!EmailFree(current.Email, id)) throw new ConflictException("This email address cannot be used.");
            notificationLanguage = current.Language;
            // Sessions are invalidated and pending challenges retired along with the email update.
            u.SetEmail(current.Email, true, clock.UtcNow); u.InvalidateSessions(clock.UtcNow); InvalidatePending(u); Audit(u, "EmailVerifiedOrChanged"); _ = await data.SaveChangesAsync(tx); return u;
        }, ct);
        if (user is null) throw InvalidProof();
        if (previousAddress is not null) await SafeNotifyAsync(previousAddress, ct, notificationLanguage);
        await NotifyAsync(user, ct, notificationLanguage);
        return new SecurityActionResponse("Completed. Please sign in again.");
    }

    /// <summary>
    /// Only a verified email receives notices; otherwise nothing is sent.
    /// </summary>
    Task NotifyAsync(User user, CancellationToken ct, string language = "zh-CN")
        => user.EmailVerified && user.NormalizedEmail is { } address ? SafeNotifyAsync(address, ct, language) : Task.CompletedTask;
    /// <summary>
    /// Sends a best-effort security notice; every exception is caught and reported to the monitor,
    /// so callers never fail because of a notice.
    /// </summary>
    async Task SafeNotifyAsync(string address, CancellationToken ct, string language = "zh-CN")
    {
        try
        {
            var notice = await data.ExecuteInTransactionAsync(async tx =>
            {
                var cutoff = Now - 3600;
                // This budget counts every purpose except reset grants and recovery and login
                // attempts, which carry no email.
                if (data.AccountChallenges.Count(x => x.Created > cutoff && x.Purpose != "reset_grant" && x.Purpose != "recovery_attempt" && x.Purpose != "login_attempt") >= limits.GlobalEmailsPerHour)
                { monitor.Event("global_email_budget_exhausted"); return null; }
                // The notice row is stored already consumed and expiring now, so it holds no
                // usable secret and counts only toward the budget.
                var c = new AccountChallenge { Purpose = "security_notice", Created = Now, Expires = Now, Consumed = true, TargetHash = secrets.Digest("email-target", address), Language = UiLanguage.Normalize(language) };
                data.Add(c);
                _ = await data.SaveChangesAsync(tx);
                return c;
            }, ct);
            if (notice is null) return;
            var result = await email.SendAsync(new AccountEmail(address, "security_notice", null, UiLanguage.Normalize(language), notice.Id, true), ct);
            if (result.State == "queued") return;
            notice.Delivery = result.State;
            notice.Revision++;
            // The delivery state is saved without a transaction, after the email call.
            _ = await data.SaveChangesAsync(ct);
        }
        catch (Exception) { monitor.Event("email_unavailable"); }
    }

    public AccountSecurityStatusResponse SecurityStatus(Guid owner)
    {
        RequireOwner(owner); var cutoff = Now - 3600;
        var challenges = data.AccountChallenges.Where(x => x.Created > cutoff && x.Purpose != "reset_grant" && x.Purpose != "recovery_attempt" && x.Purpose != "login_attempt").ToList();
        // The final flag turns on at 80% of the hourly budget; with a limit of 500 that is 400
        // challenges.
        return new AccountSecurityStatusResponse(challenges.Count, limits.GlobalEmailsPerHour, challenges.Count(x => x.Delivery == "provider_accepted"), challenges.Count(x => x.Delivery is "failed" or "unavailable"), challenges.Count(x => x.Delivery is "pending" or "queued" or "processing"), challenges.Count >= limits.GlobalEmailsPerHour * 0.8);
    }

    User RequireOwner(Guid id) => data.Users.SingleOrDefault(x => x.Id == id && x.PermissionLevel == PermissionLevel.SuperAdmin && x.Status == UserStatus.Active) ?? throw new ForbiddenException("Only the system owner may create accounts.");
    /// <summary>
    /// Validates an owner batch without writing anything and lists each row's problems by one-based
    /// row number.
    /// </summary>
    public OwnerCreatePreviewResponse PreviewUsers(Guid owner, OwnerCreateUsersRequest request)
    {
        RequireOwner(owner); if (request.OperationId == Guid.Empty || request.Rows is not { Length: >= 1 and <= 100 } || request.Rows.Any(x => x is null)) throw new ValidationException("A batch must contain 1-100 accounts and an operation ID.");
        // Case-insensitive sets catch duplicates inside the batch; the database checks catch names
        // and emails already in use.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var emails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = request.Rows!.Select((row, index) => { var problems = new List<string>();
            try { AccountRules.Username(row.Username); } catch (Exception ex) when (ex is ValidationException or ConflictException) { problems.Add(ex.Message); }
            if (!names.Add(row.Username ?? "") || data.Users.Any(x => x.NormalizedUsername == NormalizeName(row.Username)))
                problems.Add("Username already exists.");
            // An initial password is optional; when given, it is validated against itself as its
            // own confirmation.
            if (!string.IsNullOrEmpty(row.InitialPassword)) { try { AccountRules.Password(row.InitialPassword, row.InitialPassword); } catch (ValidationException ex) { problems.Add(ex.Message); } }
            if (!string.IsNullOrEmpty(row.Email)) { try { var mail = AccountRules.Email(row.Email); if (!emails.Add(mail) || !EmailFree(mail)) problems.Add("This email address cannot be used."); } catch (ValidationException ex) { problems.Add(ex.Message); } }
            return new OwnerCreatePreviewRow(index + 1, row.Username ?? "", problems.ToArray()); }).ToArray();
        // The batch is creatable only when no row reports a problem.
        return new(rows, rows.All(x => x.Errors.Length == 0));
    }
    public async Task<OwnerCreatedUsersResponse> CreateUsersAsync(Guid owner, OwnerCreateUsersRequest request, CancellationToken ct = default)
    {
        // Creation requires the Confirmed flag set by the caller.
        RequireOwner(owner); if (!request.Confirmed) throw new ValidationException("Preview and confirm this batch before creating accounts.");
        // A digest of the serialized rows goes, with the request and the transaction, to
        // CreateUsersInTransactionAsync.
        var digest = secrets.Digest("owner-batch", JsonSerializer.Serialize(request.Rows));
        return await data.ExecuteInTransactionAsync(tx => CreateUsersInTransactionAsync(owner, request, digest, tx), ct);
    }
}
