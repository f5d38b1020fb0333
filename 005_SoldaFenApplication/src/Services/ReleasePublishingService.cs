/*
 * Publishes a release only after its stored package passes integrity checks. The method checks
 * that the operator is an active Admin or SuperAdmin and that the release exists, then asks the
 * catalog about the release's application. Next it streams the package into a temporary file while
 * hashing it, and compares the size and SHA-256 with the release metadata. It then runs the
 * package preflight on that file and hands the status change to CatalogService. The temporary file
 * is deleted on every exit path.
 */
namespace SoldaFen.Application.Services;

using System.Security.Cryptography;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Enums;

public sealed class ReleasePublishingService(ISoldaFenDataSession data, IReleasePackageStore storage, CatalogService catalog)
{
    public async Task<ReleaseResponse> PublishAsync(Guid operatorId, Guid releaseId, CancellationToken ct = default)
    {
        var user = data.Users.SingleOrDefault(x => x.Id == operatorId) ?? throw new ForbiddenException("Operator not found.");
        if (user.Status != Domain.Enums.UserStatus.Active || user.PermissionLevel is not (PermissionLevel.Admin or PermissionLevel.SuperAdmin)) throw new ForbiddenException("Active Admin permission required.");
        var release = data.Releases.SingleOrDefault(x => x.Id == releaseId) ?? throw new NotFoundException("Release not found.");
        catalog.EnsureSoftware(release.ApplicationId);
        // The existence check turns a missing object into a ConflictException before any read is
        // attempted.
        if (!await storage.ExistsAsync(release.PackageObjectKey, ct)) throw new ConflictException("Release package is missing.");
        await using var stream = await storage.OpenReadAsync(release.PackageObjectKey, ct);
        // FileMode.CreateNew on a fresh GUID-based name never overwrites an existing file. The
        // same buffer is used both for hashing and for writing.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var temporary = Path.Combine(Path.GetTempPath(), $"soldafen-preflight-{Guid.NewGuid():N}.zip"); var buffer = new byte[131072]; long size = 0;
        // The size check runs inside the loop, so a package longer than its metadata is rejected
        // before the extra bytes are hashed or written. Disposing the inner FileStream flushes the
        // file before the preflight reads it.
        try { await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true)) { int n; while ((n = await stream.ReadAsync(buffer, ct)) > 0) { size += n; if (size > release.Size) throw new ConflictException("Release package size does not match metadata."); hash.AppendData(buffer, 0, n); await output.WriteAsync(buffer.AsMemory(0, n), ct); } }
            // A shorter package passes the loop but fails here. The hash is compared as hex text
            // ignoring case, so stored digests in either case match.
            if (size != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new ConflictException("Release package size or SHA256 does not match metadata.");
            ReleasePackagePreflight.Validate(temporary, release.EntryExecutable, ct);
            // The status change only happens after the size, hash and preflight checks have all
            // passed.
            return await catalog.ChangeReleaseStatusAsync(operatorId, releaseId, ReleaseStatus.Published, ct);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
