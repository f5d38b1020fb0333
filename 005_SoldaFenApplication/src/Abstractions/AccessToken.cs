/*
 * Pairs an access token string with the UTC instant it expires.
 */
namespace SoldaFen.Application.Abstractions;
public sealed record AccessToken(string Value, DateTimeOffset ExpiresAtUtc);
