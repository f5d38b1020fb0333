/*
 * Immutable records carrying request and response data for password reset, registration, profile
 * display, password change and recovery codes; they hold values only, with no validation or
 * behavior.
 */
namespace SoldaFen.Contracts;

public sealed record ResetGrantResponse(Guid GrantId, string Token, DateTimeOffset ExpiresAtUtc);

public sealed record ResetFinishRequest(
    Guid GrantId,
    string Token,
    string Password,
    string ConfirmPassword);

/// <summary>
/// Callers that pass no message get this fixed text.
/// </summary>
public sealed record SecurityActionResponse(string Message = "Completed. Please sign in again.");

public sealed record RegistrationResult(AuthResponse Auth, string[] RecoveryCodes);

public sealed record AccountProfileResponse(
    string Username,
    string MaskedEmail,
    bool EmailVerified,
    bool MustChangePassword,
    int RemainingRecoveryCodes)
{
    /// <summary>
    /// Not a constructor parameter, so it is false unless set in an object initializer.
    /// </summary>
    public bool RequiresEmailForRecovery { get; init; }
}

/// <summary>
/// Language falls back to "zh-CN" when omitted, as in the recovery-codes request.
/// </summary>
public sealed record ChangePasswordRequest(
    string CurrentPassword,
    string Password,
    string ConfirmPassword,
    string Language = "zh-CN");

public sealed record RecoveryCodesRequest(
    string CurrentPassword,
    bool RevokeOnly = false,
    string Language = "zh-CN");

public sealed record RecoveryCodesResponse(string[] Codes);
