/*
 * Records an app's locally installed version and entry executable, with optional package directory
 * and installation id.
 */
namespace SoldaFen.Contracts;

public sealed record InstalledReleaseState(
    string AppId,
    string Version,
    string EntryExecutable,
    DateTimeOffset ActivatedAtUtc,
    string? PackageDirectory = null,
    Guid? InstallationId = null);
