/*
 * Password-only sign-up request, with a flag recording acknowledgement of no recovery.
 */
namespace SoldaFen.Contracts;

public sealed record PasswordRegistrationRequest(
    string Username,
    string Password,
    string ConfirmPassword,
    bool AcknowledgedNoRecovery
);
