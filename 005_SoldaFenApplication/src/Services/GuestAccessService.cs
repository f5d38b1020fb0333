/*
 * Decides how guests reach the service. StartSession issues an anonymous session whose length
 * comes from the stored settings row. GetStatus and UpdateAsync read and change one stored guest
 * access policy, found by GuestAccessPolicy.SingletonId. Reading needs an active Admin or
 * SuperAdmin, but changing needs an active SuperAdmin, and each change is saved with an audit
 * entry holding the state before and after it.
 */
using System.Text.Json;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Application.Services;

/// <summary>
/// Singleton guest access policy.
/// </summary>
public sealed class GuestAccessService(ISoldaFenDataSession data, IClock clock, IAccessTokenService tokens)
{
    private readonly ISoldaFenDataSession _data = data;
    private readonly IClock _clock = clock;
    private readonly IAccessTokenService _tokens = tokens;

    /// <summary>
    /// Creates a sign-in-free guest session bounded by the configured session length.
    /// </summary>
    public GuestSessionResponse StartSession()
    {
        ArgumentNullException.ThrowIfNull(_tokens, "tokens");
        var now = _clock.UtcNow;
        var guestId = Guid.NewGuid();
        var settings = _data.Settings.SingleOrDefault();
        // A missing settings row or value falls back to 60 minutes, and the result is clamped to 5
        // through 1440, so a stored 2 yields 5 and a stored 3000 yields 1440.
        var minutes = Math.Clamp(settings?.GuestSessionMinutes ?? 60, 5, 1440);
        var expiresAt = now.AddMinutes(minutes);
        return new GuestSessionResponse(guestId, (int)PermissionLevel.Guest, expiresAt, null, false);
    }

    public GuestAccessResponse GetStatus(Guid operatorId)
    {
        RequireAdmin(operatorId);
        return ToResponse(_data.GuestAccessPolicies.SingleOrDefault(x => x.Id == GuestAccessPolicy.SingletonId), _clock.UtcNow);
    }

    public async Task<GuestAccessResponse> UpdateAsync(Guid operatorId, UpdateGuestAccessRequest request, CancellationToken ct = default)
    {
        var owner = _data.Users.SingleOrDefault(x => x.Id == operatorId);
        // This check is stricter than RequireAdmin: only an active SuperAdmin may change the
        // policy, while a plain Admin can only read it.
        if (owner is null || owner.Status != UserStatus.Active || owner.PermissionLevel != PermissionLevel.SuperAdmin)
        {
            throw new ForbiddenException("System owner permission required.");
        }

        var now = _clock.UtcNow;
        if (request.Enabled)
        {
            // Enabling is always refused, so the policy is written with Enabled false and with the
            // null start and end times declared below.
            throw new ValidationException("Guest software grants are retired. Guests may browse only.");
        }

        if (request.Mode is not (1 or 2 or 3))
        {
            throw new ValidationException("Choose a valid guest access time mode.");
        }

        DateTimeOffset? startsAt = null;
        DateTimeOffset? expiresAt = null;

        var policy = _data.GuestAccessPolicies.SingleOrDefault(x => x.Id == GuestAccessPolicy.SingletonId);
        // This is captured before the policy is created or changed, so the audit entry records the
        // prior state; with no policy yet, it records ToResponse's defaults.
        var oldJson = JsonSerializer.Serialize(ToResponse(policy, now));
        if (policy is null)
        {
            policy = new GuestAccessPolicy(request.Enabled, request.Mode, startsAt, expiresAt, now);
            _data.Add(policy);
        }
        else
        {
            policy.Update(request.Enabled, request.Mode, startsAt, expiresAt, now);
        }
        var result = ToResponse(policy, now);
        _data.Add(new AdminAuditLog(
            operatorId,
            "GuestAccessChanged",
            nameof(GuestAccessPolicy),
            GuestAccessPolicy.SingletonId.ToString(),
            oldJson,
            JsonSerializer.Serialize(result),
            null,
            now));
        await _data.SaveChangesAsync(ct);
        return result;
    }

    private void RequireAdmin(Guid operatorId)
    {
        var admin = _data.Users.SingleOrDefault(x => x.Id == operatorId);
        if (admin is null || admin.Status != UserStatus.Active || admin.PermissionLevel is not PermissionLevel.Admin and not PermissionLevel.SuperAdmin)
        {
            throw new ForbiddenException("Admin permission required.");
        }
    }

    private static GuestAccessResponse ToResponse(GuestAccessPolicy? policy, DateTimeOffset now)
    {
        if (policy is null)
        {
            // With no stored policy, the response reports guest access off and inactive, mode 1,
            // no times, and DateTimeOffset.MinValue as the update time.
            return new GuestAccessResponse(false, false, 1, null, null, null, DateTimeOffset.MinValue);
        }
        // A duration is reported only for mode 1 with both times set; the cast truncates, so a
        // 10:00 start and a 12:30:40 end give 150.
        var minutes = policy.Mode == 1 && policy.StartsAtUtc is { } s && policy.ExpiresAtUtc is { } e ? (int?)((e - s).TotalMinutes) : null;
        return new GuestAccessResponse(
            policy.Enabled,
            policy.IsActive(now),
            policy.Mode,
            minutes,
            policy.StartsAtUtc,
            policy.ExpiresAtUtc,
            policy.UpdatedAtUtc);
    }
}
