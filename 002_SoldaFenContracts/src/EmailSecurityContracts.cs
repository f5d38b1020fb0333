/*
 * Request and response shapes for changing an account's email: the start request sends the
 * password and new address, and the finish request returns codes for the issued challenge ids.
 */
namespace SoldaFen.Contracts;

public sealed record EmailChangeStartRequest(
    string CurrentPassword,
    string Email,
    string? RecoveryCode = null,
    string Language = "zh-CN");

public sealed record EmailChangeStartResponse(
    ChallengeResponse NewEmail,
    ChallengeResponse OldEmail);

public sealed record EmailChangeFinishRequest(
    Guid NewChallengeId,
    string NewCode,
    Guid? OldChallengeId,
    string? OldCode);
