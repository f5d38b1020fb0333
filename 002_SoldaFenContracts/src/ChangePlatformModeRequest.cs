/*
 * Immutable record carrying a requested Free flag, an expected version, a confirmation flag and an
 * optional reason.
 */
namespace SoldaFen.Contracts;

public sealed record ChangePlatformModeRequest(
    bool Free,
    long ExpectedVersion,
    bool Confirmed,
    string? Reason);
