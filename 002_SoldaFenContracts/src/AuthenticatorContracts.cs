namespace SoldaFen.Contracts;

/// <summary>
/// A new device needs approval unless it is the owner's first: a code from one of the caller's
/// confirmed devices, or for an admin without devices the one-time grant from invite-admin.
/// </summary>
public sealed record BeginAuthenticatorDeviceRequest(string Name, string? GrantToken, Guid? ApprovalDeviceId, string? ApprovalCode);

public sealed record BeginAuthenticatorDeviceResponse(Guid DeviceId, string Name, string Base32Secret, DateTimeOffset ExpiresAtUtc);

public sealed record AuthenticatorDeviceResponse(Guid Id, string Name, DateTimeOffset CreatedAtUtc, DateTimeOffset? ConfirmedAtUtc, DateTimeOffset? RevokedAtUtc);

public sealed record ConfirmAuthenticatorDeviceRequest(string Code);

/// <summary>DeviceId is the confirmed device whose code approves the revocation.</summary>
public sealed record RevokeAuthenticatorDeviceRequest(Guid DeviceId, string Code);

public sealed record InviteAdminRequest(Guid UserId, Guid ApprovalDeviceId, string Code);

public sealed record AdminGrantResponse(string GrantToken);
