/*
 * Installs verified release packages under a data root and switches the active release by
 * rewriting current/active.json. InstallAsync streams the package to a cache file while hashing
 * it, checks size and SHA-256, extracts into a hidden staging folder, moves that into
 * versions/<Version>, and only then rewrites the pointer. InstallAsync, RollbackAsync and
 * DeleteApplicationAsync each hold a per-app lock file for their whole run. Versions live under
 * apps/<AppId>/versions, or under an external folder that must carry a marker file holding the
 * installation id. Paths built from manifest or pointer data are checked against their root.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Application.Services;
using SoldaFen.Contracts;

namespace SoldaFen.Infrastructure.Distribution;

public sealed partial class AtomicReleasePackageInstaller : IReleasePackageInstaller
{
    /// <summary>
    /// Any throw before the pointer write leaves the previous active.json in place, and the finally
    /// block removes the download, the staging folder and any external folder this call created.
    /// </summary>
    public async Task<InstalledReleaseState> InstallAsync(ReleaseManifestResponse manifest, Stream package, string dataRoot, IProgress<string>? progress = null,
        CancellationToken cancellationToken = default, string? installParent = null)
    {
        // AppId and Version become folder names, so each must be one safe path segment before any
        // path is built from it.
        ValidateSegment(manifest.AppId, nameof(manifest.AppId));
        ValidateSegment(manifest.Version, nameof(manifest.Version));
        // Size must be 1 byte to CatalogService.MaxPackageSize (2 GiB). Sha256 must be 64 hex
        // characters, the length of a hex SHA-256 digest.
        if (manifest.Size is < 1L or > CatalogService.MaxPackageSize || manifest.Sha256?.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
        {
            throw new ValidationException("Package metadata exceeds supported resource limits.");
        }
        var root = Path.GetFullPath(dataRoot);
        var appRoot = Path.Combine(root, "apps", manifest.AppId);
        // The FileShare.None lock stream stays open until the method returns, so other operations
        // on the same app cannot open the lock file meanwhile.
        using var operationLock = LockApplication(appRoot);
        // previous decides whether an earlier external location and installation id are reused.
        var previous = await GetCurrentAsync(manifest.AppId, root, cancellationToken);
        var cache = Path.Combine(root, "cache");
        Directory.CreateDirectory(cache);
        // The random GUID keeps download names distinct, which CopyAndHashAsync needs because it
        // opens the target with CreateNew.
        var download = Path.Combine(cache, $"{manifest.AppId}-{Guid.NewGuid():N}.download");
        string? staging = null;
        string? newDirectory = null;
        try
        {
            progress?.Report("Downloading package");
            // Copying stops as soon as the stream passes manifest.Size, so an oversized body is
            // never fully written; a short body is caught by the size comparison below.
            var (size, hash) = await CopyAndHashAsync(package, download, manifest.Size, cancellationToken);
            if (size != manifest.Size || !string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase)) throw new ValidationException("Downloaded package failed size or SHA256 verification.");
            ReleasePackagePreflight.Validate(download, manifest.EntryExecutable, cancellationToken);
            Guid? installationId = previous?.InstallationId;
            var packageDirectory = previous?.PackageDirectory;
            // Only a first install uses installParent; later installs keep the folder from the
            // previous pointer, and with neither, versions go under appRoot.
            if (previous is null && installParent is not null)
            {
                var parent = Path.GetFullPath(installParent);
                EnsureNoReparsePoints(parent);
                installationId = Guid.NewGuid();
                // The name is AppId, a hyphen and the id as 32 hex digits; VersionsRoot rejects
                // any registered folder not named this way.
                packageDirectory = Path.Combine(parent, $"{manifest.AppId}-{installationId:N}");
                if (Directory.Exists(packageDirectory)) throw new IOException("The application folder already exists.");
                Directory.CreateDirectory(packageDirectory);
                // Marked for deletion in finally until activation succeeds.
                newDirectory = packageDirectory;
                // VersionsRoot later compares this marker's text with the installation id before
                // trusting the folder.
                File.WriteAllText(Path.Combine(packageDirectory, ".soldafen-installation"), installationId.Value.ToString("N"));
            }
            var state = new InstalledReleaseState(manifest.AppId, manifest.Version, manifest.EntryExecutable, DateTimeOffset.UtcNow, packageDirectory, installationId);
            var versions = VersionsRoot(state, appRoot, requireOwnedDirectory: true);
            Directory.CreateDirectory(versions);
            staging = Path.Combine(versions, $".staging-{Guid.NewGuid():N}");
            var finalVersion = Path.Combine(versions, manifest.Version);
            progress?.Report("Extracting to staging");
            // An existing version folder is reused after checking its entry executable, so
            // reinstalling a version skips extraction and the staging folder is never created.
            if (!Directory.Exists(finalVersion))
            {
                Directory.CreateDirectory(staging);
                await ExtractSafelyAsync(download, staging, cancellationToken);
                if (!File.Exists(ResolveEntry(staging, manifest.EntryExecutable))) throw new ValidationException("Release entry executable is missing from the package.");
                // Staging is a sibling inside versions, so a single rename publishes the complete
                // version and versions/<Version> never appears half-extracted.
                Directory.Move(staging, finalVersion);
            }
            else if (!File.Exists(ResolveEntry(finalVersion, manifest.EntryExecutable)))
            {
                throw new ValidationException("Installed release is incomplete.");
            }
            progress?.Report("Activating release");
            await WriteActivePointerAsync(appRoot, state, cancellationToken);
            // Clearing newDirectory once the pointer is written stops finally from deleting the
            // folder that is now active.
            newDirectory = null;
            progress?.Report("Ready");
            return state;
        }
        finally
        {
            // Runs on success too: the verified download is no longer needed, and after the move
            // staging no longer exists.
            if (File.Exists(download)) File.Delete(download);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (Directory.Exists(newDirectory)) Directory.Delete(newDirectory, true);
        }
    }

    /// <summary>
    /// Reads without the lock; FileShare.Delete lets WriteActivePointerAsync replace the file while
    /// it is open. Returns null when no pointer exists and throws for a pointer naming another app,
    /// an unsafe version or an empty entry.
    /// </summary>
    public async Task<InstalledReleaseState?> GetCurrentAsync(string appId, string dataRoot, CancellationToken cancellationToken = default)
    {
        ValidateSegment(appId, nameof(appId));
        var path = Path.Combine(Path.GetFullPath(dataRoot), "apps", appId, "current", "active.json");
        if (!File.Exists(path)) return null;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, true);
        var state = await JsonSerializer.DeserializeAsync<InstalledReleaseState>(stream, cancellationToken: cancellationToken);
        if (state is null || state.AppId != appId || !IsSafeSegment(state.Version) || string.IsNullOrWhiteSpace(state.EntryExecutable))
            throw new ValidationException("Installed release pointer is invalid.");
        // The result is discarded: the call only checks that the stored location and entry path
        // stay inside their roots. The marker is not read here, so the pointer can be read while
        // the external folder is unreachable.
        ResolveEntry(Path.Combine(VersionsRoot(state, Path.Combine(Path.GetFullPath(dataRoot), "apps", appId)), state.Version), state.EntryExecutable);
        return state;
    }

    /// <summary>
    /// Only repoints to a version already on disk, keeping the current package directory and
    /// installation id; a missing entry executable gives NotFoundException.
    /// </summary>
    public async Task<InstalledReleaseState> RollbackAsync(string appId, string version, string entryExecutable, string dataRoot, CancellationToken cancellationToken = default)
    {
        ValidateSegment(appId, nameof(appId));
        ValidateSegment(version, nameof(version));
        var root = Path.GetFullPath(dataRoot);
        var appRoot = Path.Combine(root, "apps", appId);
        using var operationLock = LockApplication(appRoot);
        var current = await GetCurrentAsync(appId, root, cancellationToken);
        var state = new InstalledReleaseState(appId, version, entryExecutable, DateTimeOffset.UtcNow, current?.PackageDirectory, current?.InstallationId);
        if (!File.Exists(ResolveEntryExecutable(state, root)))
            throw new NotFoundException("Rollback version is not installed or is incomplete.");
        await WriteActivePointerAsync(appRoot, state, cancellationToken);
        return state;
    }

    public async Task DeleteApplicationAsync(string appId, string dataRoot, CancellationToken cancellationToken = default)
    {
        ValidateSegment(appId, nameof(appId));
        var root = Path.GetFullPath(dataRoot);
        var appsRoot = Path.Combine(root, "apps");
        var appRoot = Path.GetFullPath(Path.Combine(appsRoot, appId));
        // The trailing separator keeps a sibling such as "apps2" from passing as inside "apps".
        if (!appRoot.StartsWith(Path.GetFullPath(appsRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ValidationException("Application path escapes the data root.");
        using var operationLock = LockApplication(appRoot);
        var current = await GetCurrentAsync(appId, dataRoot, cancellationToken);
        if (current?.PackageDirectory is { } external)
        {
            // A missing drive root means the external folder cannot be checked, so the method
            // stops before deleting the app record and can be retried later.
            if (!Directory.Exists(Path.GetPathRoot(external))) throw new IOException("Reconnect the drive that contains the application and try again.");
            if (Directory.Exists(external))
            {
                // Checks the marker file before the recursive delete, so only a folder carrying
                // the matching installation id is removed.
                VersionsRoot(current, appRoot, requireOwnedDirectory: true);
                Directory.Delete(external, true);
            }
        }
        EnsureNoReparsePoints(appRoot);
        if (Directory.Exists(appRoot)) Directory.Delete(appRoot, true);
    }

    /// <summary>
    /// The returned path is inside the version folder of a verified location, and neither it nor
    /// any ancestor is a reparse point.
    /// </summary>
    public string ResolveEntryExecutable(InstalledReleaseState state, string dataRoot)
    {
        ValidateSegment(state.AppId, nameof(state.AppId));
        ValidateSegment(state.Version, nameof(state.Version));
        var executable = ResolveEntry(Path.Combine(VersionsRoot(state, Path.Combine(Path.GetFullPath(dataRoot), "apps", state.AppId), requireOwnedDirectory: true), state.Version), state.EntryExecutable);
        EnsureNoReparsePoints(executable);
        return executable;
    }

    private static FileStream LockApplication(string appRoot)
    {
        EnsureNoReparsePoints(appRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(appRoot)!);
        // The lock file sits beside appRoot rather than inside it, so DeleteApplicationAsync can
        // remove the whole app folder while holding the lock.
        return new FileStream(appRoot + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    private static string VersionsRoot(InstalledReleaseState state, string appRoot, bool requireOwnedDirectory = false)
    {
        // Both null means versions under appRoot; exactly one of them null is rejected below.
        if (state.PackageDirectory is null && state.InstallationId is null) return Path.Combine(appRoot, "versions");
        // The stored path must already be absolute and normalised, so a value with ".." or a
        // relative form is rejected, not resolved.
        if (state.PackageDirectory is null || state.InstallationId is not { } id || !Path.IsPathFullyQualified(state.PackageDirectory)
            || Path.GetFullPath(state.PackageDirectory) != state.PackageDirectory
            || !string.Equals(Path.GetFileName(state.PackageDirectory), $"{state.AppId}-{id:N}", StringComparison.OrdinalIgnoreCase))
        {
            throw new ValidationException("Installed application location is invalid.");
        }
        if (requireOwnedDirectory)
        {
            var marker = Path.Combine(state.PackageDirectory, ".soldafen-installation");
            EnsureNoReparsePoints(marker);
            if (!File.Exists(marker) || File.ReadAllText(marker) != id.ToString("N"))
                throw new IOException("The registered application folder cannot be accessed or verified.");
            EnsureNoReparsePoints(Path.Combine(state.PackageDirectory, "versions"));
        }
        return Path.Combine(state.PackageDirectory, "versions");
    }

    private static void EnsureNoReparsePoints(string path)
    {
        // Walks up via GetDirectoryName, which returns null past the root, so every ancestor is
        // checked; missing parts are skipped so the check works before folders exist.
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new ValidationException("SoldaFen application folders cannot use symbolic links or junctions.");
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }

    private static async Task<(long Length, string Sha256)> CopyAndHashAsync(Stream input, string target, long expectedSize, CancellationToken cancellationToken)
    {
        long length = 0;
        // Hashing the same buffers that are written makes the digest describe exactly the file
        // later extracted.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            var buffer = new byte[128 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                length += read;
                if (length > expectedSize) throw new ValidationException("Download exceeds declared package size.");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                hash.AppendData(buffer, 0, read);
            }
            await output.FlushAsync(cancellationToken);
        }
        // Lower-case hex; the caller compares case-insensitively.
        return (length, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }

    private static async Task ExtractSafelyAsync(string archivePath, string stagingRoot, CancellationToken cancellationToken)
    {
        await using var input = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        // A trailing separator in the prefix keeps a sibling folder with a longer name from
        // passing the StartsWith check.
        var prefix = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries with ".." segments or rooted names resolve outside the prefix and abort the
            // whole extraction.
            var destination = Path.GetFullPath(Path.Combine(stagingRoot, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new ValidationException("Package contains an unsafe path.");
            // An empty Name means the entry name ends in a slash, so it is created as a folder
            // with no content.
            if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(destination); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var source = entry.Open();
            // CreateNew makes a duplicate file entry fail instead of overwriting the earlier one.
            await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 80 * 1024, FileOptions.Asynchronous);
            await source.CopyToAsync(output, cancellationToken);
        }
    }

    private static async Task WriteActivePointerAsync(string appRoot, InstalledReleaseState state, CancellationToken cancellationToken)
    {
        var current = Path.Combine(appRoot, "current");
        Directory.CreateDirectory(current);
        var active = Path.Combine(current, "active.json");
        var temporary = Path.Combine(current, $"active.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state), cancellationToken);
            // The new JSON is fully written to a temporary file first, then moved over active.json
            // with overwrite, so readers see the old or the new pointer, never partial JSON.
            File.Move(temporary, active, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Turns a relative entry into a full path inside versionRoot, e.g. "bin/app.exe" under R
    /// becomes R\bin\app.exe, while "../x.exe" or a rooted path resolves outside R and throws.
    /// </summary>
    private static string ResolveEntry(string versionRoot, string entryExecutable)
    {
        var fullRoot = Path.GetFullPath(versionRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullEntry = Path.GetFullPath(Path.Combine(versionRoot, entryExecutable.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullEntry.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new ValidationException("Entry executable escapes the release directory.");
        return fullEntry;
    }

    private static void ValidateSegment(string value, string name) { if (!IsSafeSegment(value)) throw new ValidationException($"Invalid {name}."); }
    /// <summary>
    /// Allows only letters, digits, dot, underscore and hyphen, excludes "." and "..", and also
    /// requires the preflight file-path check to pass.
    /// </summary>
    private static bool IsSafeSegment(string value) => !string.IsNullOrWhiteSpace(value) && value is not "." and not ".." && SafeSegment().IsMatch(value) && ReleasePackagePreflight.IsSafeFilePath(value);

    [GeneratedRegex("^[a-zA-Z0-9._-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeSegment();
}
