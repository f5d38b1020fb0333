/*
 * Hashes a password and verifies a password against a stored hash.
 */
namespace SoldaFen.Application.Abstractions;

public interface IPasswordHasher
{
    string Hash(string password);
    bool Verify(string password, string hash);
}
