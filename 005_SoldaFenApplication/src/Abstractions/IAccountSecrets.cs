/*
 * Digests and matches values under a named purpose, and generates random tokens and numeric codes.
 */
namespace SoldaFen.Application.Abstractions;
public interface IAccountSecrets
{
    string Digest(string purpose, string value);
    bool Matches(string expected, string purpose, string value);
    string RandomToken();
    string NumericCode();
}
