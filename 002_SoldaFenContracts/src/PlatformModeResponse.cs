/*
 * Immutable record reporting the mode text, its version number and a nullable change time.
 */
namespace SoldaFen.Contracts;

public sealed record PlatformModeResponse(
    string Mode,
    long Version,
    DateTimeOffset? ChangedAtUtc);
