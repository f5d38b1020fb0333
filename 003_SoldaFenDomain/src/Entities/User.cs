/*
 * Models a persisted account, holding a normalized username, password hash, permission, status,
 * optional email and subscription expiry. The static factories Create, CreatePasswordOnly and
 * CreatePrivileged all go through the private constructor, which refuses Guest and trims and
 * length-checks the username. The factories then set NormalizedUsername. SecurityVersion is bumped
 * by SetPassword and InvalidateSessions, so any copy of an older value no longer matches.
 */
using SoldaFen.Domain.Enums;

namespace SoldaFen.Domain.Entities;

public sealed class User : EntityBase
{
    private User() { }

    private User(string username, string passwordHash, PermissionLevel permission,
        DateTimeOffset now)
    {
        if (permission == PermissionLevel.Guest)
            throw new ArgumentException("Guest is an anonymous context and cannot be persisted.", nameof(permission));

        Username = NormalizeUsername(username);
        PasswordHash = passwordHash;
        PermissionLevel = permission;
        Status = UserStatus.Active;
        CreatedAtUtc = now;
        UpdatedAtUtc = now;
    }

    public string Username { get; private set; } = string.Empty;
    public string NormalizedUsername { get; private set; } = string.Empty;
    public string PasswordHash { get; private set; } = string.Empty;
    public string? RecoveryKeyHash { get; private set; }
    public string? OptionalEmail { get; private set; }
    public string? NormalizedEmail { get; private set; }
    public bool EmailVerified { get; private set; }
    public bool PasswordOnlyRegistration { get; private set; }
    public bool MustChangePassword { get; private set; }
    public long SecurityVersion { get; private set; }

    internal void SetEmail(string email, bool verified, DateTimeOffset now)
    {
        // Email is stored lower-invariant, whereas usernames are stored upper-invariant. A null
        // email throws here, because ToLowerInvariant is called on it.
        OptionalEmail = email; NormalizedEmail = email.ToLowerInvariant();
        EmailVerified = verified; UpdatedAtUtc = now;
    }

    internal void SetPassword(string hash, bool mustChange, DateTimeOffset now)
    {
        PasswordHash = hash; MustChangePassword = mustChange;
        // Every password change bumps SecurityVersion through InvalidateSessions, which also
        // stamps UpdatedAtUtc.
        InvalidateSessions(now);
    }

    internal void InvalidateSessions(DateTimeOffset now)
    {
        SecurityVersion++; UpdatedAtUtc = now;
    }

    public PermissionLevel PermissionLevel { get; private set; }

    public UserStatus Status { get; private set; }

    public DateTimeOffset? SubscriptionExpiresAtUtc { get; private set; }

    public DateTimeOffset CreatedAtUtc { get; private set; }

    public DateTimeOffset UpdatedAtUtc { get; private set; }

    /// <summary>
    /// This is a lifted comparison: a null expiry compares false, so a user with no expiry has no
    /// active subscription. An expiry equal to now already counts as inactive.
    /// </summary>
    public bool HasActiveSubscription(DateTimeOffset now) =>
        SubscriptionExpiresAtUtc > now;

    public static User Create(string username, string passwordHash, DateTimeOffset now)
    {
        var user = new User(username, passwordHash, PermissionLevel.User, now);
        // Uses the trimmed Username, so "  alice " becomes Username "alice" and NormalizedUsername
        // "ALICE".
        user.NormalizedUsername = user.Username.ToUpperInvariant();
        return user;
    }

    internal static User CreatePasswordOnly(string username,
        string passwordHash, DateTimeOffset now)
    {
        var user = Create(username, passwordHash, now);
        user.PasswordOnlyRegistration = true;
        return user;
    }

    internal static User CreatePrivileged(
        string username, string passwordHash, PermissionLevel permission,
        DateTimeOffset now)
    {
        // Only Admin and SuperAdmin pass. Guest would also be refused by the constructor.
        if (permission != PermissionLevel.Admin && permission != PermissionLevel.SuperAdmin)
            throw new ArgumentOutOfRangeException(nameof(permission));
        var user = new User(username, passwordHash, permission, now);
        user.NormalizedUsername = user.Username.ToUpperInvariant();
        return user;
    }

    internal void SetSubscriptionExpiration(DateTimeOffset newExpiration, DateTimeOffset now)
    {
        SubscriptionExpiresAtUtc = newExpiration;
        UpdatedAtUtc = now;
    }

    internal void ChangePermission(PermissionLevel permission, DateTimeOffset now)
    {
        if (permission == PermissionLevel.Guest)
            throw new ArgumentException("A persisted user cannot become Guest.", nameof(permission));

        PermissionLevel = permission;
        UpdatedAtUtc = now;
    }

    internal void Disable(DateTimeOffset now)
    {
        Status = UserStatus.Disabled;
        UpdatedAtUtc = now;
    }

    internal void Enable(DateTimeOffset now)
    {
        Status = UserStatus.Active;
        UpdatedAtUtc = now;
    }

    private static string NormalizeUsername(string username)
    {
        var trimmed = username.Trim();

        // Length is checked after trimming: "  ab  " has 2 characters left and throws. Exactly 64
        // characters is allowed, but 65 is not.
        if (trimmed.Length is < 3 or > 64)
            throw new ArgumentOutOfRangeException(nameof(username),
                "Username must be between 3 and 64 characters.");

        return trimmed;
    }
}
