using System.Security.Cryptography;
using System.Text;
using SoldaFen.Application.Abstractions;

namespace SoldaFen.Infrastructure.Security;

/// <summary>
/// Checks the owner's password against the configured owner secret. With no secret configured the
/// owner cannot sign in.
/// </summary>
public sealed class ConfiguredOwnerCredential(string? secret) : ISystemOwnerCredential
{
    public bool Verify(string password) => !string.IsNullOrEmpty(secret) &&
        CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(password)), SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
}
