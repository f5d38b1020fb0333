/*
 * Registers and signs in accounts. Registration validates the name and password, then repeats the
 * registration-switch and uniqueness checks inside a transaction before storing the user together
 * with a one-month trial ledger entry. Login takes one of two paths. An empty username checks the
 * password against the system owner credential and creates the SuperAdmin row on the first
 * success; any other name is matched on its trimmed upper-case form. On both paths the optional
 * login guard has the final say on the outcome, and ToResponse builds the reply from the issued
 * token and the projected subscription expiry.
 */
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Application.Services;

/// <summary>
/// When loginGuard is null, login attempts are neither recorded nor limited, and the raw credential
/// check decides alone.
/// </summary>
public sealed class AuthService(
    ISoldaFenDataSession data,
    IPasswordHasher passwordHasher,
    IAccessTokenService tokens,
    IClock clock,
    ISystemOwnerCredential ownerCredential,
    AccountLoginGuard? loginGuard = null)
{
    internal async Task<AuthResponse> RegisterAsync(
        RegisterRequest request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Username)
            || string.IsNullOrWhiteSpace(request.Password))
        {
            throw new ValidationException("Username and password are required.");
        }
        // The length is taken after trimming, so "  ab  " counts as two characters and is
        // rejected.
        if (request.Username.Trim().Length is < 3 or > 64)
        {
            throw new ValidationException("Username must be between 3 and 64 characters.");
        }
        // A missing settings row counts as enabled; only an explicit false blocks registration.
        if (data.Settings.SingleOrDefault()?.RegistrationEnabled == false)
        {
            throw new ForbiddenException("Registration is disabled.");
        }

        // The reserved-name check and the uniqueness check both use this form, so "alice" and "
        // ALICE " collide.
        var normalized = request.Username.Trim().ToUpperInvariant();
        if (normalized is "SOLDAFEN-SYSTEM-OWNER" or "SYSTEM OWNER" or "システムオーナー"
            || normalized == SoldaFenControl.SystemOwnerDisplayName.ToUpperInvariant())
        {
            throw new ConflictException("Username is reserved.");
        }
        if (data.Users.Any(x => x.NormalizedUsername == normalized))
        {
            throw new ConflictException("Username already exists.");
        }
        // The password is measured untrimmed, and only after the name checks, so a taken name is
        // reported before a short password.
        if (request.Password.Length is < 10 or > 1024)
        {
            throw new ValidationException("Password must be between 10 and 1024 characters.");
        }

        // The earlier checks ran outside the transaction, so both are repeated here in case the
        // state changed in between.
        return await data.ExecuteInTransactionAsync(async ct =>
        {
            if (data.Settings.SingleOrDefault()?.RegistrationEnabled == false)
            {
                throw new ForbiddenException("Registration is disabled.");
            }
            if (data.Users.Any(x => x.NormalizedUsername == normalized))
            {
                throw new ConflictException("Username already exists.");
            }
            var now = clock.UtcNow.ToUniversalTime();
            var user = User.Create(
                request.Username,
                passwordHasher.Hash(request.Password),
                now);
            // The first registration creates the settings row with registration enabled, because
            // the ledger sequence below is drawn from it.
            var configuration = data.Settings.SingleOrDefault();
            if (configuration is null)
            {
                data.Add(configuration = new SystemSettings(now,
                    registrationEnabled: true,
                    maintenanceMode: false));
            }
            // AddMonths keeps calendar months, so a registration on 31 January expires on the last
            // day of February.
            var expiresAt = now.AddMonths(1);
            user.SetSubscriptionExpiration(expiresAt, now);
            var initialLicense = new SubscriptionLedgerEntry(
                user.Id,
                SubscriptionLedgerType.RegistrationTrial,
                1,
                null,
                expiresAt,
                $"registration-trial:{user.Id:N}",
                now,
                null, null, null,
                "New account: one calendar month trial");
            // The sequence number comes from the settings row and is saved by the same
            // SaveChangesAsync as the user and the entry.
            initialLicense.SetSequence(configuration.NextEntitlementSequence());
            data.Add(user);
            data.Add(initialLicense);
            await data.SaveChangesAsync(ct);
            return ToResponse(user, tokens.Create(user));
        }, cancellationToken);
    }

    public async Task<AuthResponse> LoginAsync(
        LoginRequest request,
        CancellationToken cancellationToken = default)
    {
        // Bad input gets the same generic message as a wrong password; a null Username passes the
        // length test because ?. yields null.
        if (string.IsNullOrWhiteSpace(request.Password)
            || request.Password.Length > 1024
            || request.Username?.Length > 64)
        {
            throw new ForbiddenException("Invalid credentials.");
        }
        var successful = false;
        // Only null or "" selects the owner path; a whitespace-only name such as " " is rejected
        // further down.
        if (request.Username is null or "")
        {
            // SingleOrDefault throws if more than one SuperAdmin row exists.
            var owner = data.Users.SingleOrDefault(x =>
                x.PermissionLevel == PermissionLevel.SuperAdmin);
            // The credential is verified before any owner row is created, so a wrong password
            // never creates the owner account. The guard records owner attempts too.
            var verified = ownerCredential.Verify(request.Password);
            if (loginGuard is not null)
            {
                // The owner's attempts are recorded under the empty key, and the guard can turn a
                // correct password into a refusal.
                verified = await loginGuard.RecordAsync(string.Empty, verified, cancellationToken);
            }
            if (!verified)
            {
                throw new ForbiddenException("Invalid credentials.");
            }
            if (owner is null)
            {
                // The row is created under a fixed name and stores the hash of the password that
                // has just been verified.
                owner = User.CreatePrivileged(
                    "soldafen-system-owner", passwordHasher.Hash(request.Password),
                    PermissionLevel.SuperAdmin, clock.UtcNow);
                data.Add(owner);
                await data.SaveChangesAsync(cancellationToken);
            }
            // An existing owner that is not Active is refused even with the correct credential.
            if (owner.Status != UserStatus.Active)
            {
                throw new ForbiddenException("Invalid credentials.");
            }
            return ToResponse(owner, tokens.Create(owner));
        }

        if (string.IsNullOrWhiteSpace(request.Username))
        {
            throw new ForbiddenException("Invalid credentials.");
        }
        var normalized = request.Username.Trim().ToUpperInvariant();
        var user = data.Users.SingleOrDefault(x => x.NormalizedUsername == normalized);
        // SuperAdmin rows can't sign in by name, and an unknown name skips the hash check
        // entirely.
        successful = user is not null
            && user.PermissionLevel != PermissionLevel.SuperAdmin
            && user.Status == UserStatus.Active
            && passwordHasher.Verify(request.Password, user.PasswordHash);
        if (loginGuard is not null)
        {
            successful = await loginGuard.RecordAsync(
                normalized, successful, cancellationToken);
        }
        // The null test on user also lets the compiler treat user as non-null below.
        if (!successful || user is null)
        {
            throw new ForbiddenException("Invalid credentials.");
        }
        return ToResponse(user, tokens.Create(user));
    }

    /// <summary>
    /// The SuperAdmin reply carries a null id and the display name; the expiry comes from the
    /// entitlement balance of the same user id.
    /// </summary>
    private AuthResponse ToResponse(User user, AccessToken token) => new(
        user.PermissionLevel == PermissionLevel.SuperAdmin ? null : user.Id,
        user.PermissionLevel == PermissionLevel.SuperAdmin ? SoldaFenControl.SystemOwnerDisplayName : user.Username,
        (int)user.PermissionLevel,
        new EntitlementService(data, clock).Balance(user.Id).ProjectedExpiresAtUtc,
        token.Value, token.ExpiresAtUtc, user.MustChangePassword);
}
