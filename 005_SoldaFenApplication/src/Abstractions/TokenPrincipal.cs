/*
 * Holds a validated token's user, permission level and expiry; the guest grant version defaults to
 * null and the security version to 0.
 */
namespace SoldaFen.Application.Abstractions;
public sealed record TokenPrincipal(Guid UserId,string Username,int PermissionLevel,DateTimeOffset ExpiresAtUtc,Guid? GuestGrantVersion=null,long SecurityVersion=0);
