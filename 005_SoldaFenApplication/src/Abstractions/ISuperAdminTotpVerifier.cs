/*
 * Checks a super-admin TOTP code at a given time and reports whether checking is enabled.
 */
namespace SoldaFen.Application.Abstractions;
public interface ISuperAdminTotpVerifier { bool IsEnabled { get; } bool Verify(string code, DateTimeOffset now); }
