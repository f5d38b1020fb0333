/*
 * Checks a signed token against the stored account and returns it with current authority, or null
 * once it is no longer usable. Expiry and guest level are checked before any query.
 */
using SoldaFen.Application.Abstractions;
using SoldaFen.Common;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Application.Services;

/// <summary>Resolves freshly persisted account authority for an already signed token.</summary>
public sealed class AuthenticatedUserService
{
    private readonly ISoldaFenDataSession data;
    private readonly IClock clock;

    public AuthenticatedUserService(ISoldaFenDataSession data, IClock clock)
    {
        this.data = data;
        this.clock = clock;
    }

    public TokenPrincipal? Resolve(TokenPrincipal token)
    {
        // A token whose expiry equals the current time already counts as expired.
        if (token.ExpiresAtUtc <= clock.UtcNow) return null;
        // Guest-level tokens never resolve to a user.
        if (token.PermissionLevel == (int)PermissionLevel.Guest) return null;
        var user = data.Users.SingleOrDefault(x => x.Id == token.UserId);
        if (user is null || user.Status != UserStatus.Active || user.SecurityVersion != token.SecurityVersion) return null;
        // Username and level come from storage, so a level change since signing applies at once.
        return token with
        {
            Username = user.PermissionLevel == PermissionLevel.SuperAdmin ? SoldaFenControl.SystemOwnerDisplayName : user.Username,
            PermissionLevel = (int)user.PermissionLevel
        };
    }
}
