/*
 * Issues user or guest access tokens and validates a token string back into a principal.
 */
using SoldaFen.Domain.Entities;

namespace SoldaFen.Application.Abstractions;
public interface IAccessTokenService
{
    AccessToken Create(User user);
    AccessToken CreateGuest(Guid sessionId, Guid grantVersion, DateTimeOffset expiresAtUtc);
    TokenPrincipal Validate(string token);
}
