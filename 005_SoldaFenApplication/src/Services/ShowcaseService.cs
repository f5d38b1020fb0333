/*
 * Administers the showcase web page of showcase-type applications. Operations: switching public
 * visibility, uploading a page and opening the stored package. Uploads are buffered and checked by
 * ShowcasePackage.Read, then repacked with CreateArchive, hashed and stored under a new object
 * key. Only after storage succeeds is the key recorded on the application, together with an audit
 * entry. Admin checks use the local RequireAdmin, and responses are returned through
 * CatalogService.
 */
namespace SoldaFen.Application.Services;

using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;
using SoldaFen.Contracts;

public sealed class ShowcaseService(ISoldaFenDataSession data, IStorageProvider storage, IClock clock, CatalogService catalog)
{
    /// <summary>
    /// Missing users, inactive users and non-admins all get the same ForbiddenException.
    /// </summary>
    private void RequireAdmin(Guid id) { var user=data.Users.SingleOrDefault(x=>x.Id==id); if(user is null or { Status:not UserStatus.Active }||user.PermissionLevel is not (PermissionLevel.Admin or PermissionLevel.SuperAdmin)) throw new ForbiddenException("Active Admin permission required."); }
    public async Task<SystemSettingsResponse> SetVisibilityAsync(Guid operatorId,bool show,CancellationToken ct=default)
    { RequireAdmin(operatorId); var s=data.Settings.SingleOrDefault() ?? throw new NotFoundException("System settings are not initialized."); var previous=s.ShowShowcaseItems; s.SetShowShowcaseItems(show,clock.UtcNow); data.Add(new AdminAuditLog(operatorId,"ShowcaseVisibilityChanged","SystemSettings",s.Id.ToString(),previous.ToString(),show.ToString(),null,clock.UtcNow)); await data.SaveChangesAsync(ct); return await catalog.GetSettingsAsync(ct); }
    public async Task<ApplicationResponse> UploadAsync(Guid operatorId, Guid applicationId, Stream source, string fileName, CancellationToken ct = default)
    {
        RequireAdmin(operatorId);
        var app = data.Applications.SingleOrDefault(x => x.Id == applicationId) ?? throw new NotFoundException("Application not found.");
        if (app.ContentType != ContentType.Showcase) throw new ConflictException("Only showcase projects accept web page uploads.");
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (extension is not (".html" or ".htm" or ".zip")) throw new ValidationException("Upload an HTML file or a ZIP containing index.html.");
        // The upload is buffered with the same size cap that Read applies, so an oversized stream
        // is stopped while reading instead of being fully loaded.
        using var buffer=new MemoryStream(); var chunk=new byte[81920]; int read; while((read=await source.ReadAsync(chunk,ct))>0){ if(buffer.Length+read>ShowcasePackage.MaxUploadBytes) throw new ValidationException("Web page upload exceeds 20 MB."); await buffer.WriteAsync(chunk.AsMemory(0,read),ct); }
        // Any extension other than ".zip" is treated as a single HTML page.
        var files = ShowcasePackage.Read(buffer.ToArray(), extension != ".zip");
        // The hash is taken over the repacked archive, which is the content stored, as lowercase
        // hex.
        var archiveBytes = ShowcasePackage.CreateArchive(files); var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(archiveBytes)).ToLowerInvariant();
        // Each upload gets a fresh object key, so the new package is stored without overwriting
        // the one currently in use.
        var key=$"showcase/{applicationId:N}/{Guid.NewGuid():N}.zip";
        using var archive=new MemoryStream(archiveBytes,false);
        await storage.StoreVerifiedAsync(key,archive,archiveBytes.Length,sha,ct);
        var previous=app.ShowcasePackageObjectKey; try { app.SetShowcasePackage(key,clock.UtcNow); data.Add(new AdminAuditLog(operatorId,"ShowcasePageUploaded","SoftwareApplication",app.Id.ToString(),previous,key,$"{files.Count} validated files",clock.UtcNow)); await data.SaveChangesAsync(ct); }
        catch { await storage.DeleteAsync(key, CancellationToken.None); throw; }
        return await catalog.GetApplicationAsync(app.Id, false, ct, false);
    }
    public async Task<Stream> OpenAsync(Guid applicationId, Guid? operatorId = null, CancellationToken ct = default)
    {
        // The admin check only runs when an operator is given. Whether an operator is given is
        // also passed on to the catalog call, whose result is discarded.
        if (operatorId is { } id) RequireAdmin(id); await catalog.GetApplicationAsync(applicationId, operatorId is null, ct, true);
        // Single throws if the application is missing. A non-showcase application, a missing key
        // and a missing stored object all give the same NotFoundException.
        var app = data.Applications.Single(x => x.Id == applicationId); if (app.ContentType != ContentType.Showcase || app.ShowcasePackageObjectKey is null || !await storage.ExistsAsync(app.ShowcasePackageObjectKey, ct)) throw new NotFoundException("Showcase web page not found.");
        // The caller owns the returned stream and must dispose it.
        return await storage.OpenReadAsync(app.ShowcasePackageObjectKey, ct);
    }
}
