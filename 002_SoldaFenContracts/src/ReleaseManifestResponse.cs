/*
 * Immutable record describing one release's package, entry executable, size and SHA-256 hash.
 */
namespace SoldaFen.Contracts;

public sealed record ReleaseManifestResponse(
    Guid ReleaseId,
    Guid ApplicationId,
    string AppId,
    string Name,
    string Version,
    int Channel,
    int LicenseMode,
    string EntryExecutable,
    string PackageObjectKey,
    long Size,
    string Sha256,
    string MinLauncherVersion,
    string? ReleaseNotes)
{
    /// <summary>
    /// Not a positional parameter, so it stays true unless an initializer sets it.
    /// </summary>
    public bool IsAvailable { get; init; } = true;
}
