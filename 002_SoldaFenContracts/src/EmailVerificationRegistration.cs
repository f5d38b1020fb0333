/*
 * Immutable request and response records for two-step email sign-up. The ChallengeResponse carries
 * a ChallengeId, and the finish and resend requests send that same ChallengeId back to name the
 * challenge.
 */
using System;

namespace SoldaFen.Contracts;

public sealed record RegistrationStartRequest(
    string Username,
    string Email,
    string Language = "zh-CN"
);

public sealed record RegistrationFinishRequest(
    Guid ChallengeId,
    string Code,
    string Password,
    string ConfirmPassword
);

/// <summary>
/// The default Message does not say whether the account exists or whether mail was actually sent.
/// </summary>
public sealed record ChallengeResponse(
    Guid ChallengeId,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset ResendAtUtc,
    string Message =
        "If the account is eligible, a verification email will be sent. Check your inbox and spam folder."
);

public sealed record ResendChallengeRequest(Guid ChallengeId);
