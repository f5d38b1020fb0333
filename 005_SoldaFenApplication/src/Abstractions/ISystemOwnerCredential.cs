/*
 * Checks a password against the system owner credential.
 */
namespace SoldaFen.Application.Abstractions;
public interface ISystemOwnerCredential { bool Verify(string password); }
