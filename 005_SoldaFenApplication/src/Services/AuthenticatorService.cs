using OtpNet;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Application.Services;

/// <summary>
/// Authenticator devices of admins and the owner. Codes are six-digit RFC 6238 codes over a
/// 30-second step, one step of drift either way, and each step is accepted once per device.
/// </summary>
public sealed class AuthenticatorService(ISoldaFenDataSession data, IClock clock, IAccountSecrets secrets)
{
    public IReadOnlyList<AuthenticatorDeviceResponse> GetDevices(Guid userId)
    {
        RequireStaff(userId);
        return data.AuthenticatorDevices.Where(x => x.UserId == userId).OrderBy(x => x.CreatedAtUtc).AsEnumerable()
            .Select(x => new AuthenticatorDeviceResponse(x.Id, x.Name, x.CreatedAtUtc, x.ConfirmedAtUtc, x.RevokedAtUtc)).ToList();
    }

    /// <summary>
    /// The secret is returned only here; the device stays pending for 10 minutes until its first
    /// code confirms it.
    /// </summary>
    public Task<BeginAuthenticatorDeviceResponse> BeginAsync(Guid userId, BeginAuthenticatorDeviceRequest request, CancellationToken ct = default) =>
        data.ExecuteInTransactionAsync(async tx =>
        {
            var user = RequireStaff(userId);
            var name = request.Name?.Trim() ?? "";
            if (name.Length is < 1 or > 64) throw new ValidationException("Name the device with 1-64 characters.");
            var approved = data.AuthenticatorDevices.Any(x => x.UserId == userId && x.ConfirmedAtUtc != null && x.RevokedAtUtc == null)
                ? request.ApprovalDeviceId is { } approver && Verify(userId, approver, request.ApprovalCode)
                : user.PermissionLevel == PermissionLevel.SuperAdmin || ConsumeGrant(userId, request.GrantToken);
            if (!approved) throw new ForbiddenException("Approve the new device with a code from a confirmed device or a one-time grant.");
            var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            var now = clock.UtcNow;
            var device = new AuthenticatorDevice(userId, name, secret, now, now.AddMinutes(10));
            data.Add(device);
            Audit(userId, "AuthenticatorDeviceStarted", device.Id);
            await data.SaveChangesAsync(tx);
            return new BeginAuthenticatorDeviceResponse(device.Id, name, secret, device.PendingUntilUtc);
        }, ct);

    public Task ConfirmAsync(Guid userId, Guid deviceId, string code, CancellationToken ct = default) =>
        data.ExecuteInTransactionAsync(async tx =>
        {
            RequireStaff(userId);
            var device = data.AuthenticatorDevices.SingleOrDefault(x => x.Id == deviceId && x.UserId == userId) ?? throw new NotFoundException("Device not found.");
            if (device.ConfirmedAtUtc is not null || device.RevokedAtUtc is not null || device.PendingUntilUtc <= clock.UtcNow)
                throw new ConflictException("This device is no longer waiting for confirmation.");
            if (!Check(device, code)) throw new ValidationException("The authenticator code is invalid or already used.");
            device.Confirm(clock.UtcNow);
            Audit(userId, "AuthenticatorDeviceConfirmed", device.Id);
            return await data.SaveChangesAsync(tx);
        }, ct);

    /// <summary>The caller revokes one of its devices; the owner may revoke any device.</summary>
    public Task RevokeAsync(Guid userId, Guid deviceId, RevokeAuthenticatorDeviceRequest request, CancellationToken ct = default) =>
        data.ExecuteInTransactionAsync(async tx =>
        {
            var owner = RequireStaff(userId).PermissionLevel == PermissionLevel.SuperAdmin;
            var device = data.AuthenticatorDevices.SingleOrDefault(x => x.Id == deviceId && (owner || x.UserId == userId)) ?? throw new NotFoundException("Device not found.");
            if (!Verify(userId, request.DeviceId, request.Code)) throw new ForbiddenException("A valid code from a confirmed device is required.");
            device.Revoke(clock.UtcNow);
            Audit(userId, "AuthenticatorDeviceRevoked", device.Id);
            return await data.SaveChangesAsync(tx);
        }, ct);

    /// <summary>
    /// The owner gives an Admin a one-time grant, valid for a day, with which the Admin begins a
    /// first device.
    /// </summary>
    public Task<AdminGrantResponse> InviteAdminAsync(Guid ownerId, InviteAdminRequest request, CancellationToken ct = default) =>
        data.ExecuteInTransactionAsync(async tx =>
        {
            if (RequireStaff(ownerId).PermissionLevel != PermissionLevel.SuperAdmin) throw new ForbiddenException("System owner permission required.");
            if (!data.Users.Any(x => x.Id == request.UserId && x.Status == UserStatus.Active && x.PermissionLevel == PermissionLevel.Admin))
                throw new NotFoundException("Admin not found.");
            if (!Verify(ownerId, request.ApprovalDeviceId, request.Code)) throw new ForbiddenException("A valid code from a confirmed device is required.");
            var token = secrets.RandomToken();
            var now = clock.UtcNow.ToUnixTimeSeconds();
            data.Add(new AccountChallenge { Purpose = "device_grant", UserId = request.UserId, Created = now, Expires = now + 86_400, Eligible = true,
                SecretHash = secrets.Digest("device-grant", request.UserId + ":" + token) });
            Audit(ownerId, "AuthenticatorAdminInvited", request.UserId);
            await data.SaveChangesAsync(tx);
            return new AdminGrantResponse(token);
        }, ct);

    /// <summary>Checks the device code that an admin console write carries.</summary>
    public Task VerifyConsoleAsync(Guid userId, Guid deviceId, string code, CancellationToken ct = default) =>
        data.ExecuteInTransactionAsync(async tx =>
        {
            if (!Verify(userId, deviceId, code)) throw new ForbiddenException("A valid authenticator code is required for this change.");
            return await data.SaveChangesAsync(tx);
        }, ct);

    private User RequireStaff(Guid userId) => data.Users.SingleOrDefault(x => x.Id == userId && x.Status == UserStatus.Active
        && (x.PermissionLevel == PermissionLevel.Admin || x.PermissionLevel == PermissionLevel.SuperAdmin))
        ?? throw new ForbiddenException("Active Admin permission required.");

    private bool Verify(Guid userId, Guid deviceId, string? code) =>
        data.AuthenticatorDevices.SingleOrDefault(x => x.Id == deviceId && x.UserId == userId) is { IsActive: true } device && Check(device, code);

    private bool Check(AuthenticatorDevice device, string? code) =>
        code is { Length: 6 } && code.All(char.IsAsciiDigit)
        && new Totp(Base32Encoding.ToBytes(device.Secret)).VerifyTotp(clock.UtcNow.UtcDateTime, code, out var step, new VerificationWindow(1, 1))
        && device.UseStep(step);

    private bool ConsumeGrant(Guid userId, string? token)
    {
        var now = clock.UtcNow.ToUnixTimeSeconds();
        var grant = string.IsNullOrEmpty(token) ? null : data.AccountChallenges
            .Where(x => x.Purpose == "device_grant" && x.UserId == userId && !x.Consumed && x.Expires > now).AsEnumerable()
            .FirstOrDefault(x => secrets.Matches(x.SecretHash, "device-grant", userId + ":" + token));
        if (grant is null) return false;
        grant.Consumed = true; grant.Revision++;
        return true;
    }

    private void Audit(Guid operatorId, string action, Guid target) =>
        data.Add(new AdminAuditLog(operatorId, action, nameof(AuthenticatorDevice), target.ToString(), null, null, null, clock.UtcNow));
}
