namespace SoldaFen.Domain.Entities;

/// <summary>
/// One authenticator app of an admin or the owner: a TOTP secret that is pending until its first
/// code confirms it, and usable until it is revoked. LastUsedStep makes each code count once.
/// </summary>
public sealed class AuthenticatorDevice : EntityBase
{
    private AuthenticatorDevice() { }

    internal AuthenticatorDevice(Guid userId, string name, string secret, DateTimeOffset now, DateTimeOffset pendingUntil)
    {
        UserId = userId; Name = name; Secret = secret; CreatedAtUtc = now; PendingUntilUtc = pendingUntil;
    }

    public Guid UserId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string Secret { get; private set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset PendingUntilUtc { get; private set; }
    public DateTimeOffset? ConfirmedAtUtc { get; private set; }
    public DateTimeOffset? RevokedAtUtc { get; private set; }
    public long LastUsedStep { get; private set; }

    public bool IsActive => ConfirmedAtUtc is not null && RevokedAtUtc is null;

    /// <summary>A code's time step is accepted once: later codes must come from a later step.</summary>
    internal bool UseStep(long step)
    {
        if (step <= LastUsedStep) return false;
        LastUsedStep = step;
        return true;
    }

    internal void Confirm(DateTimeOffset now) => ConfirmedAtUtc = now;

    internal void Revoke(DateTimeOffset now) => RevokedAtUtc ??= now;
}
