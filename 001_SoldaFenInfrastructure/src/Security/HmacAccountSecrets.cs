using System.Security.Cryptography;
using System.Text;
using SoldaFen.Application.Abstractions;

namespace SoldaFen.Infrastructure.Security;

/// <summary>
/// Digests are HMAC-SHA256 over the purpose and value with the configured key, as 64 lower-case hex
/// characters; they are compared in constant time.
/// </summary>
public sealed class HmacAccountSecrets(string key) : IAccountSecrets
{
    private const string TokenAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private readonly byte[] keyBytes = Encoding.UTF8.GetBytes(key.Length >= 32 ? key : throw new ArgumentException("The account secret key needs at least 32 characters.", nameof(key)));

    public string Digest(string purpose, string value) =>
        Convert.ToHexString(HMACSHA256.HashData(keyBytes, Encoding.UTF8.GetBytes(purpose + "\n" + value))).ToLowerInvariant();

    public bool Matches(string expected, string purpose, string value) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(Digest(purpose, value)));

    public string RandomToken() => new(RandomNumberGenerator.GetItems<char>(TokenAlphabet, 32));

    public string NumericCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
}
