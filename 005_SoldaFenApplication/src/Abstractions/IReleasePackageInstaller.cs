/*
 * Installs a release package described by a manifest under a data root, reads the current
 * installed state of an app, rolls back to a given version, deletes an app and resolves the entry
 * executable of an installed state.
 */
using SoldaFen.Contracts;

namespace SoldaFen.Application.Abstractions;

public interface IReleasePackageInstaller
{
    /// <summary>
    /// Progress messages arrive as strings, and both progress and installParent may be left as
    /// null.
    /// </summary>
    Task<InstalledReleaseState> InstallAsync(ReleaseManifestResponse manifest, Stream package, string dataRoot, IProgress<string>? progress=null, CancellationToken cancellationToken=default, string? installParent=null);
    Task<InstalledReleaseState?> GetCurrentAsync(string appId,string dataRoot,CancellationToken cancellationToken=default);
    Task<InstalledReleaseState> RollbackAsync(string appId,string version,string entryExecutable,string dataRoot,CancellationToken cancellationToken=default);
    Task DeleteApplicationAsync(string appId,string dataRoot,CancellationToken cancellationToken=default);
    string ResolveEntryExecutable(InstalledReleaseState state,string dataRoot);
}
