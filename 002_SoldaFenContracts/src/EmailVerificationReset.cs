/*
 * Reset requests start from a username, check an emailed code by ChallengeId, or present a
 * recovery code.
 */
using System;

namespace SoldaFen.Contracts;

public sealed record ResetStartRequest(string Username, string Language = "zh-CN");

public sealed record VerifyEmailCodeRequest(Guid ChallengeId, string Code);

public sealed record RecoveryResetRequest(
    string Username,
    string RecoveryCode,
    string Language = "zh-CN"
);
