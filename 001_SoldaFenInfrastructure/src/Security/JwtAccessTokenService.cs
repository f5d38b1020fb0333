using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Infrastructure.Security;

/// <summary>
/// HS256 JSON Web Tokens signed with the configured key. A user token carries the user's id, name,
/// permission level and security version; a guest token carries the session id and grant version.
/// </summary>
public sealed class JwtAccessTokenService(string signingKey, IClock clock, TimeSpan lifetime) : IAccessTokenService
{
    private const string Issuer = "SoldaFen";
    private readonly SymmetricSecurityKey key = new(Encoding.UTF8.GetBytes(signingKey.Length >= 32 ? signingKey : throw new ArgumentException("The token signing key needs at least 32 characters.", nameof(signingKey))));
    private readonly JsonWebTokenHandler handler = new() { SetDefaultTimesOnTokenCreation = false };

    public AccessToken Create(User user) => Issue(user.Id, user.Username, (int)user.PermissionLevel, clock.UtcNow.Add(lifetime),
        new() { ["sv"] = user.SecurityVersion });

    public AccessToken CreateGuest(Guid sessionId, Guid grantVersion, DateTimeOffset expiresAtUtc) =>
        Issue(sessionId, "guest", (int)PermissionLevel.Guest, expiresAtUtc, new() { ["gv"] = grantVersion.ToString() });

    public TokenPrincipal Validate(string token)
    {
        var result = handler.ValidateTokenAsync(token, new TokenValidationParameters
        {
            ValidIssuer = Issuer, ValidateAudience = false, IssuerSigningKey = key, ValidateLifetime = false,
            ValidAlgorithms = [SecurityAlgorithms.HmacSha256]
        }).GetAwaiter().GetResult();
        if (!result.IsValid || result.SecurityToken is not JsonWebToken jwt) throw new ForbiddenException("Invalid access token.");
        return new TokenPrincipal(Guid.Parse(jwt.Subject), jwt.GetClaim("name").Value, int.Parse(jwt.GetClaim("lvl").Value),
            DateTimeOffset.FromUnixTimeSeconds(long.Parse(jwt.GetClaim("exp").Value)),
            jwt.TryGetClaim("gv", out var grant) ? Guid.Parse(grant.Value) : null,
            jwt.TryGetClaim("sv", out var version) ? long.Parse(version.Value) : 0);
    }

    private AccessToken Issue(Guid subject, string name, int level, DateTimeOffset expires, Dictionary<string, object> claims)
    {
        claims["sub"] = subject.ToString();
        claims["name"] = name;
        claims["lvl"] = level;
        claims["exp"] = expires.ToUnixTimeSeconds();
        var value = handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer, Claims = claims, SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256)
        });
        return new AccessToken(value, DateTimeOffset.FromUnixTimeSeconds(expires.ToUnixTimeSeconds()));
    }
}
