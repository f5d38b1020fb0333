using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Application.Services;

/// <summary>
/// Hands a published release to the client: its manifest, its package and a launch ticket, for a
/// user who may use the software; and takes an admin's package upload for a release.
/// </summary>
public sealed class ReleaseDistributionService(ISoldaFenDataSession data, IClock clock, IAccountSecrets secrets,
    IStorageProvider storage, IReleasePackageStore packages, CatalogService catalog)
{
    public async Task<ReleaseManifestResponse> GetManifestAsync(Guid applicationId, CancellationToken ct = default)
    {
        await catalog.GetApplicationAsync(applicationId, true, ct, true);
        var app = catalog.EnsureSoftware(applicationId);
        var release = catalog.CurrentRelease(app) ?? throw new NotFoundException("No published release is available.");
        return new ReleaseManifestResponse(release.Id, app.Id, app.AppKey, app.Name, release.Version, (int)release.Channel, (int)release.LicenseMode,
            release.EntryExecutable, release.PackageObjectKey, release.Size, release.Sha256, release.MinLauncherVersion, release.ReleaseNotes)
        { IsAvailable = await packages.ExistsAsync(release.PackageObjectKey, ct) };
    }

    public async Task<PackageDownload> OpenPackageAsync(Guid userId, Guid releaseId, CancellationToken ct = default)
    {
        var release = data.Releases.SingleOrDefault(x => x.Id == releaseId) ?? throw new NotFoundException("Release not found.");
        var app = data.Applications.Single(x => x.Id == release.ApplicationId);
        if (catalog.CurrentRelease(app)?.Id != release.Id) throw new NotFoundException("Release not found.");
        await catalog.GetApplicationAsync(app.Id, true, ct, true);
        RequireUse(userId);
        if (!await packages.ExistsAsync(release.PackageObjectKey, ct)) throw new NotFoundException("Release package is missing.");
        return new PackageDownload(await packages.OpenReadAsync(release.PackageObjectKey, ct), $"{app.AppKey}-{release.Version}.zip", release.Size);
    }

    public async Task<LaunchTicketResponse> CreateLaunchTicketAsync(Guid userId, LaunchTicketRequest request, CancellationToken ct = default)
    {
        var app = data.Applications.SingleOrDefault(x => x.AppKey == (request.AppId ?? "").Trim().ToLowerInvariant()) ?? throw new NotFoundException("Application not found.");
        await catalog.GetApplicationAsync(app.Id, true, ct, true);
        if (catalog.CurrentRelease(catalog.EnsureSoftware(app.Id)) is null) throw new NotFoundException("No published release is available.");
        RequireUse(userId);
        return new LaunchTicketResponse(secrets.RandomToken(), clock.UtcNow.AddMinutes(5));
    }

    /// <summary>
    /// Stores an uploaded package under the release's object key, checked against its recorded
    /// size and SHA-256. Only a draft release takes a package.
    /// </summary>
    public async Task<ReleaseResponse> StorePackageAsync(Guid operatorId, Guid releaseId, Stream package, CancellationToken ct = default)
    {
        if (!data.Users.Any(x => x.Id == operatorId && x.Status == UserStatus.Active && (x.PermissionLevel == PermissionLevel.Admin || x.PermissionLevel == PermissionLevel.SuperAdmin)))
            throw new ForbiddenException("Active Admin permission required.");
        var release = data.Releases.SingleOrDefault(x => x.Id == releaseId) ?? throw new NotFoundException("Release not found.");
        catalog.EnsureSoftware(release.ApplicationId);
        if (release.Status != ReleaseStatus.Draft) throw new ConflictException("Only draft releases can be edited.");
        await storage.StoreVerifiedAsync(release.PackageObjectKey, package, release.Size, release.Sha256, ct);
        data.Add(new AdminAuditLog(operatorId, "ReleasePackageUploaded", nameof(SoftwareRelease), release.Id.ToString(), null, release.PackageObjectKey, null, clock.UtcNow));
        await data.SaveChangesAsync(ct);
        return CatalogService.ToResponse(release);
    }

    private void RequireUse(Guid userId)
    {
        var user = data.Users.SingleOrDefault(x => x.Id == userId) ?? throw new ForbiddenException("Sign in to use this software.");
        if (!new EntitlementService(data, clock).CanUse(user)) throw new ForbiddenException("An active subscription is required to use this software.");
    }
}
