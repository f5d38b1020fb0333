/*
 * Immutable record holding one release's metadata; channel, license mode and status are plain
 * integers, and publish time may be null.
 */
namespace SoldaFen.Contracts;

public sealed record ReleaseResponse(
    Guid Id,
    Guid ApplicationId,
    string Version,
    int Channel,
    int LicenseMode,
    string EntryExecutable,
    string PackageObjectKey,
    long Size,
    string Sha256,
    string MinLauncherVersion,
    string ReleaseNotes,
    int Status,
    DateTimeOffset? PublishedAtUtc);
